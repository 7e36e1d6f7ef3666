/*
 * Shows tutorial objectives in a popup, using a two-slot queue of entries. ShowPopup builds an
 * entry, sizes and places it, and stores it in the back slot, replacing any pending one. Each
 * Update advances every entry's timers. Once the front slot is empty or no longer visible, Update
 * moves the back entry to the front and starts its show animation. GUI_DrawPopup must run during
 * an OnGUI pass; it scales visible entries in and out and draws their content. The static methods
 * all go through the instance set in Awake.
 */
using UnityEngine;

public class TutorialPopup : MonoSingleton {
    /// <summary>
    /// One popup entry: its content, screen rect and the times of its last show or hide, where a
    /// timestamp of zero means unset.
    /// </summary>
    private class TutorialDesc {
        public const float ShowHideDuration = 0.1f;

        public Rect selectionRect;
        public bool visible;

        public string caption;
        public string text;
        public Texture2D art;
        public IObjective objective;
        public RichTextControl richText;

        public float showTimestamp;
        public float hideTimestamp;

        public float Height = 250;

        public TutorialDesc() {
            richText = new RichTextControl();
            selectionRect = Rect.MinMaxRect(0, 0, 0, 0);
            visible = false;
        }

        /// <summary>
        /// Reads the front slot, so it needs that slot to be non-null.
        /// </summary>
        public static Vector2 Center { get { return TutorialPopup.instance.tutorialDescs[0].selectionRect.center; } }

        public void Update() {
            // After Hide, an entry stays visible for ShowHideDuration so the draw code can play
            // the shrink. For example, an entry hidden at t=5.0 turns invisible on the first
            // Update after t=5.1.
            if (visible && hideTimestamp != 0 && Time.time - hideTimestamp > ShowHideDuration) {
                visible = false;
                hideTimestamp = 0;
                showTimestamp = 0;
            }

        }

        public void Show() {
            showTimestamp = Time.time;
            hideTimestamp = 0;
            visible = true;
        }

        public void Hide() {
            hideTimestamp = Time.time;
            // Visible stays true here; Update clears it once the hide animation time has passed.
            showTimestamp = 0;
        }
    }

    private static TutorialPopup instance;

    const float Width = 200f;
    const float ProceedButtonHeight = 20f;
    GUIStyle popupStyle;
    GUIStyle captionStyle, textStyle, textBoldStyle;
    bool popupVisible;

    void Awake() {
        instance = this;
    }


    public static bool IsPopupVisible() {
        return instance.popupVisible;
    }

    public static void ShowPopup(IObjective objective) {
        instance.popupStyle = GalaxyAtWarVisualizator.Instance.skin.FindStyle("Tutorial Window: Background");
        instance.captionStyle = GalaxyAtWarVisualizator.Instance.skin.FindStyle("Tutorial Window: Caption Label");
        instance.textStyle = GalaxyAtWarVisualizator.Instance.skin.FindStyle("Tutorial Window: Text Label");

        // Create backup
        TutorialDesc backup = new TutorialDesc();
        backup.caption = objective.GetCaption();
        backup.text = Loc.get(objective.GetDescription());
        backup.richText.SetText(backup.text, instance.textStyle, Width - 10);
        backup.objective = objective;
        string caption = backup.caption;
        backup.art = MissionStorage.GetTutorialArtByName(caption);
        // The height is the caption row, 5 px of padding and the wrapped text. For example, text
        // 100 high, a proceed button and art 64 high give 20+5+100+30+69=224.
        backup.Height = ProceedButtonHeight + 5 + backup.richText.GetHeight();
        if (objective.GetNeedsUserInput()) {
            backup.Height += ProceedButtonHeight + 10;
        }
        if (backup.art != null) {
            backup.Height += backup.art.height + 5;
        }

        // Setup backup
        if (objective.GetNeedsUserInput()) {
            float x = Screen.width / 2f - Width / 2, y = Screen.height / 2f - backup.Height / 2;
            backup.selectionRect = new Rect(x, y, Width, backup.Height);
        } else {
            // The new entry's rect is still zero, so its center.y is 0 and y comes out as 50.
            // Non-input popups therefore sit at the right screen edge.
            backup.selectionRect = new Rect(Screen.width - Width, Mathf.Max(50, backup.selectionRect.center.y - backup.Height / 2), Width, backup.Height);
        }

        // Insert backup
        instance.tutorialDescs[1] = backup;
    }

    public static void HidePopup() {
        // Hide is only called on a visible front entry, so a second call does not restart the hide
        // timer.
        if (instance.tutorialDescs[0] != null && instance.tutorialDescs[0].visible) {
            instance.tutorialDescs[0].Hide();
        }
    }

    public static bool IsInsideFloatingPopup(Vector2 position) {
        return (instance.tutorialDescs[0] != null && instance.tutorialDescs[0].selectionRect.Contains(position));
    }

    void Update() {
        for (int i = 0; i < instance.tutorialDescs.Length; i++) {
            if (instance.tutorialDescs[i] != null) instance.tutorialDescs[i].Update();
        }

        // If front is not visible anymore, replace
        if (instance.tutorialDescs[0] == null || !instance.tutorialDescs[0].visible) {
            instance.tutorialDescs[0] = instance.tutorialDescs[1];
            if (instance.tutorialDescs[0] != null) instance.tutorialDescs[0].Show();
            instance.tutorialDescs[1] = null;
        }
    }

    private TutorialDesc[] tutorialDescs = new TutorialDesc[2];

    public static void GUI_DrawPopup(bool enabled) {
        bool oldEnabled = GUI.enabled;
        GUI.enabled = enabled;

        for (int i = 0; i < instance.tutorialDescs.Length; i++) {
            TutorialDesc desc = instance.tutorialDescs[i];
            if (desc == null) continue;
            if (!desc.visible) continue;

            // Compute scaling factors
            float factor = 1, factorW = 1;
            // Horizontal scale (factor) grows from 0.01 to 1 over 0.1 s, and vertical scale
            // (factorW) starts 0.1 s later. For example, 0.05 s after Show, factor=0.505 and
            // factorW=0.01. On hide the order is reversed.
            if (desc.showTimestamp != 0 && desc.showTimestamp > desc.hideTimestamp) {
                factor = Mathf.Lerp(0.01f, 1, Mathf.Clamp01(10 * (Time.time - desc.showTimestamp)));
                factorW = Mathf.Lerp(0.01f, 1, Mathf.Clamp01(10 * (Time.time - desc.showTimestamp - 0.1f)));
            } else if (desc.hideTimestamp != 0 && desc.hideTimestamp > desc.showTimestamp) {
                factor = Mathf.Lerp(1, 0.01f, Mathf.Clamp01(10 * (Time.time - desc.hideTimestamp - 0.1f)));
                factorW = Mathf.Lerp(1, 0.01f, Mathf.Clamp01(10 * (Time.time - desc.hideTimestamp)));
            }
            GUIUtility.ScaleAroundPivot(new Vector2(factor, factorW), desc.selectionRect.center);

            GUI.BeginGroup(desc.selectionRect, instance.popupStyle);

            float y = 0f;

            GUI.Label(new Rect(0, 0, desc.selectionRect.width, ProceedButtonHeight), Loc.get(desc.caption), instance.captionStyle);
            y += ProceedButtonHeight;

            if (desc.art != null) {
                float artHeight = desc.art.height;
                GUI.DrawTexture(new Rect(5, y, desc.art.width, artHeight), desc.art);
                y += artHeight + 5;
            }

            // The rect is relative to the group opened by BeginGroup, not the screen.
            desc.richText.OnGUI(new Rect(5, y, desc.selectionRect.width - 10, desc.selectionRect.height - ProceedButtonHeight));
            y += desc.richText.GetHeight() + 5;

            if (desc.objective.GetNeedsUserInput() && GUI.Button(new Rect(5, y, desc.selectionRect.width - 10, ProceedButtonHeight), Loc.get("proceed"), GalaxyAtWarVisualizator.GenericButtonStyle)) {
                desc.objective.HandleUserInput();
                // The rect shrinks by the 30 px button row that ShowPopup added for objectives
                // needing input.
                desc.selectionRect.height -= ProceedButtonHeight + 10;
            }

            GUI.EndGroup();

            // A white overlay with alpha 1-factorW fades the popup, and the color is reset so
            // later GUI is not tinted.
            if (factorW < 1) {
                Color fadeColor = Color.white;
                fadeColor.a = 1 - factorW;
                GUI.color = fadeColor;
                GUI.DrawTexture(desc.selectionRect, GalaxyAtWarVisualizator.Instance.whitePixel);
                GUI.color = Color.white;
            }

            // This undoes ScaleAroundPivot so the next entry and later GUI draw unscaled.
            GUI.matrix = Matrix4x4.identity;
        }

        GUI.enabled = oldEnabled;
    }

    public static void GUI_MovePopup(Vector3 offset) {
        // Only the front entry moves, so it must be non-null.
        instance.tutorialDescs[0].selectionRect.x += offset.x;
        instance.tutorialDescs[0].selectionRect.y += offset.y;
    }

    public override void ReleaseInstance() {
        // After this, the static methods have no instance to use.
        instance = null;
    }
}
