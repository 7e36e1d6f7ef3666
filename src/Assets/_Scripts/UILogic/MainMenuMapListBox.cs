using System;
using System.Linq;
using UnityEngine;

internal class MainMenuMapListBox : UIControl
{
    private const float RowHeight = 30f;
    private const float RowSpacing = 5f;

    private string[] myNames;
    private Action<string, bool> myAction;
    private Func<string, bool> myGetSelected;
    private Func<string, bool> myGetEnabled;

    public static GUIStyle buttonStyle;
    public static GUIStyle buttonStyleWhite;
    public static GUIStyle boxSelected;

    public MainMenuMapListBox(Rect rect, MapInfo[] maps, Action<string, bool> action, Func<string, bool> getSelected, Func<string, bool> getEnabled, float delay)
        : this(rect, maps.Select(m => m.name).ToArray(), action, getSelected, getEnabled, delay)
    {
    }

    protected MainMenuMapListBox(Rect rect, string[] names, Action<string, bool> action, Func<string, bool> getSelected, Func<string, bool> getEnabled, float delay)
        : base(rect, string.Empty, delay)
    {
        myNames = names;
        myAction = action;
        myGetSelected = getSelected;
        myGetEnabled = getEnabled;

        if (buttonStyle == null)
            buttonStyle = Skin.GetStyle("MainMenu: Map Toggle_green");

        if (buttonStyleWhite == null)
            buttonStyleWhite = Skin.GetStyle("MainMenu: Button White Box");

        if (boxSelected == null)
            boxSelected = Skin.GetStyle("MainMenu: Map Selected Box");
    }

    // rows from the top, squeezed when they would not fit
    private Rect GetRowRect(int index)
    {
        Rect r = DesiredRect;
        float step = Mathf.Min(RowHeight + RowSpacing, r.height / Mathf.Max(1, myNames.Length));
        return new Rect(r.x, r.y + index * step, r.width, step - RowSpacing);
    }

    protected override void OnGUIContent()
    {
        for (int i = 0; i < myNames.Length; ++i)
        {
            GUI.color = Color.white;
            Rect row = GetRowRect(i);
            string name = myNames[i];
            bool selected = myGetSelected(name);

            if (myGetEnabled(name))
            {
                bool result = GUI.Toggle(row, selected, Loc.get(name), buttonStyle);
                if (selected != result && isReadyForInput)
                {
                    SoundsManager.TriggerOneShotEvent("GUI:Click");
                    myAction(name, result);
                }
            }
            else
            {
                GUI.enabled = false;
                GUI.Box(row, Loc.get(name), selected ? boxSelected : buttonStyle);
                GUI.enabled = true;
            }

            OnGUIRow(row, i);
        }
    }

    protected virtual void OnGUIRow(Rect row, int index)
    {
    }

    protected override void OnGUICover()
    {
        for (int i = 0; i < myNames.Length; ++i)
            GUI.Box(GetRowRect(i), string.Empty, buttonStyleWhite);
    }
}
