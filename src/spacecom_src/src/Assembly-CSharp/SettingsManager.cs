using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// The game's settings, kept as one JSON object in the data folder. SetSettings saves them and tells what changed.
/// </summary>
public static class SettingsManager
{
    private static Settings settings;

    public static event Action<float> MusicVolumeChanged;
    public static event Action<float> SoundVolumeChanged;
    public static event Action<int, int, bool> ResolutionChanged;
    public static event Action<bool> FullscreenChanged;

    private static string FilePath
    {
        get { return Path.Combine(Application.persistentDataPath, "settings.txt"); }
    }

    public static void Initialize()
    {
        settings = new Settings();

        JSon json = new JSon();
        if (!File.Exists(FilePath) || !json.ParseJson(File.ReadAllText(FilePath)))
            return;

        if (json.Table.Contains("resolutionWidth") && json.Table.Contains("resolutionHeight"))
        {
            settings.resolutionWidth = Convert.ToInt32(json.Table["resolutionWidth"]);
            settings.resolutionHeight = Convert.ToInt32(json.Table["resolutionHeight"]);
        }
        if (json.Table.Contains("isFullscreen"))
            settings.isFullscreen = Convert.ToBoolean(json.Table["isFullscreen"]);
        if (json.Table.Contains("musicVolume"))
            settings.musicVolume = Mathf.Clamp01(Convert.ToSingle(json.Table["musicVolume"]));
        if (json.Table.Contains("soundVolume"))
            settings.soundVolume = Mathf.Clamp01(Convert.ToSingle(json.Table["soundVolume"]));
    }

    public static Settings GetSettings()
    {
        return settings;
    }

    public static void SetSettings(Settings newSettings)
    {
        Settings old = settings;
        settings = new Settings(newSettings);
        Save();

        if (old.musicVolume != settings.musicVolume && MusicVolumeChanged != null)
            MusicVolumeChanged(settings.musicVolume);
        if (old.soundVolume != settings.soundVolume && SoundVolumeChanged != null)
            SoundVolumeChanged(settings.soundVolume);
        if ((old.resolutionWidth != settings.resolutionWidth || old.resolutionHeight != settings.resolutionHeight) && ResolutionChanged != null)
            ResolutionChanged(settings.resolutionWidth, settings.resolutionHeight, settings.isFullscreen);
        else if (old.isFullscreen != settings.isFullscreen && FullscreenChanged != null)
            FullscreenChanged(settings.isFullscreen);
    }

    private static void Save()
    {
        JSon json = new JSon();
        json.Set("resolutionWidth", settings.resolutionWidth);
        json.Set("resolutionHeight", settings.resolutionHeight);
        json.Set("isFullscreen", settings.isFullscreen);
        json.Set("musicVolume", settings.musicVolume);
        json.Set("soundVolume", settings.soundVolume);

        StringBuilder sb = new StringBuilder();
        json.WriteJson(ref sb);
        File.WriteAllText(FilePath, sb.ToString());
    }
}
