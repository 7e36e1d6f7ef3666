using UnityEngine;

public class Settings
{
    public int resolutionWidth;
    public int resolutionHeight;
    public bool isFullscreen;
    public float musicVolume = 1f;
    public float soundVolume = 1f;

    public Settings()
    {
        resolutionWidth = Screen.width;
        resolutionHeight = Screen.height;
        isFullscreen = Screen.fullScreen;
    }

    public Settings(Settings other)
    {
        resolutionWidth = other.resolutionWidth;
        resolutionHeight = other.resolutionHeight;
        isFullscreen = other.isFullscreen;
        musicVolume = other.musicVolume;
        soundVolume = other.soundVolume;
    }
}
