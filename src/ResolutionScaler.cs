using UnityEngine;

public static class ResolutionScaler
{
    /// <summary>
    /// Sets a windowed resolution.
    /// </summary>
    public static void SetResolution(int width, int height)
    {
        Screen.SetResolution(width, height, false);
    }
}
