using UnityEngine;

public static class ResolutionController
{
    public static void SetResolution(int width, int height, bool fullscreen)
    {
        Screen.SetResolution(width, height, fullscreen);
    }

    public static void SetFullscreen(bool fullscreen)
    {
        Screen.fullScreen = fullscreen;
    }

    public static bool IsFullScreen()
    {
        return Screen.fullScreen;
    }
}
