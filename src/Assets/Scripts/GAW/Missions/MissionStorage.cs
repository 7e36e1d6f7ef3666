using UnityEngine;
using System;
using System.Collections.Generic;
using MCDebug;

public static class MissionStorage
{
	private static MissionInfo[] missionInfos;

	public static MissionInfo[] MissionInfos
	{
		get
		{
			if (missionInfos == null)
				Load();
			return missionInfos;
		}
	}

	public static int GetMissionCount()
	{
		return MissionInfos.Length;
	}

	public static MissionInfo GetMissionByIndex(int index)
	{
		return MissionInfos[index];
	}

	public static MissionInfo GetMissionInfoByName(string name)
	{
		int index = GetMissionIndex(name);
		return index == -1 ? null : MissionInfos[index];
	}

	public static int GetMissionIndex(string name)
	{
		for (int i = 0; i < MissionInfos.Length; i++)
		{
			if (String.Compare(MissionInfos[i].name, name, StringComparison.OrdinalIgnoreCase) == 0)
				return i;
		}
		return -1;
	}

	public static Texture2D GetSplashArtByName(string name)
	{
		return Resources.Load("Splashes/" + name, typeof(Texture2D)) as Texture2D;
	}

	public static Texture2D GetTutorialArtByName(string name)
	{
		return Resources.Load("Tutorials/" + name, typeof(Texture2D)) as Texture2D;
	}

	// Resources/missions: "key: value" lines, one record per mission in campaign order, records separated by an empty line.
	private static void Load()
	{
		List<MissionInfo> infos = new List<MissionInfo>();
		TextAsset asset = Resources.Load("missions", typeof(TextAsset)) as TextAsset;
		if (asset == null)
			Logger.LogError<MissionsChannel>("Mission records 'missions' not found.");
		else
		{
			MissionInfo info = null;
			foreach (string rawLine in asset.text.Split('\n'))
			{
				string line = rawLine.Trim();
				if (line.StartsWith("//"))
					continue;
				if (line.Length == 0)
				{
					info = null;
					continue;
				}
				int colon = line.IndexOf(':');
				if (colon <= 0)
				{
					Logger.LogError<MissionsChannel>("Invalid mission record line: " + line);
					continue;
				}
				if (info == null)
				{
					info = new MissionInfo();
					infos.Add(info);
				}
				info.SetProperty(new string[] { line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim() });
			}
		}

		foreach (MissionInfo mi in infos)
		{
			mi.scenarioScript = LoadScript(mi.scenarioScript);
			mi.opponentScript = LoadScript(mi.opponentScript);
		}
		missionInfos = infos.ToArray();
	}

	private static string LoadScript(string resourceName)
	{
		if (string.IsNullOrEmpty(resourceName))
			return string.Empty;
		TextAsset script = Resources.Load(resourceName, typeof(TextAsset)) as TextAsset;
		if (script == null)
		{
			Logger.LogError<MissionsChannel>("Mission script '" + resourceName + "' not found.");
			return string.Empty;
		}
		return script.text;
	}
}
