/// <summary>
/// The brandings come with the scene's art (GameUI.creditsBrandings): there is nothing left to wait for.
/// </summary>
public static class Brandings
{
    public static bool IsReady
    {
        get { return true; }
    }
}
