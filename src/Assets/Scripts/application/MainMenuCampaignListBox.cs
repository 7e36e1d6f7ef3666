using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal class MainMenuCampaignListBox : MainMenuMapListBox
{
    private MissionInfo[] myMissions;
    private Func<string, int> myGetOptionalDone;

    public static GUIStyle optionalStyle;

    public MainMenuCampaignListBox(Rect rect, IEnumerable<MissionInfo> missions, Action<string, bool> action, Func<string, bool> getSelected, Func<string, bool> getEnabled, Func<string, int> getOptionalDone, float delay)
        : base(rect, missions.Select(m => m.name).ToArray(), action, getSelected, getEnabled, delay)
    {
        myMissions = missions.ToArray();
        myGetOptionalDone = getOptionalDone;

        if (optionalStyle == null)
            optionalStyle = Skin.GetStyle("MainMenu: Mission Efficiency Label");
    }

    // optional objectives done out of all, for a finished mission (-1: not finished)
    protected override void OnGUIRow(Rect row, int index)
    {
        int optionalDone = myGetOptionalDone(myMissions[index].name);
        if (optionalDone >= 0)
            GUI.Label(new Rect(row.x + row.width - 60, row.y, 50, row.height), string.Format("{0}/{1}", optionalDone, myMissions[index].numOptionalObjectives), optionalStyle);
    }
}
