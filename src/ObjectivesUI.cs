/*
 * Shows the current mission objective and a panel of optional objectives with immediate-mode GUI.
 * The static Set, Clear and AddOptional calls create ObjectiveInfo and OptionalObjectiveInfo
 * entries on the singleton instance. The instance's Update advances each entry's state machine,
 * and its OnGUI draws the entries with styles fetched lazily from skins. A new objective first
 * types its name across the top of the screen, then grows into a button, and hovering a button
 * opens a details panel placed by getDetailRect. Awake must run before any static call, since
 * every one of them goes through the instance field.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class ObjectivesUI : MonoSingleton
{
    /// <summary>
    /// One main objective entry. A state machine moves it from a typed floating caption, through
    /// the button grow-in, to a steady button. Dismiss plays the reverse animation until
    /// IsDismissed turns true, so the owner can drop the entry.
    /// </summary>
    public class ObjectiveInfo
    {
        const float ButtonAnimationDuration = 0.4f;
        const float RectMovementSpeed = 200;

        /// <summary>
        /// Slot handed in by the owner. The button, caption and status rects are all offset from
        /// it, and its height caps how tall the typed floating text may grow.
        /// </summary>
        private Rect myRect;
        protected string myName;
        protected string myDesc;

        private Rect buttonRect;
        /// <summary>
        /// Supplied by the owner so the details panel position is asked for on every draw and can
        /// change after construction, for example once an optional panel exists.
        /// </summary>
        private Func<Rect> getDetailRect;

        #region Styles
        private Rect buttonCaptionTextRect;
        private Rect buttonTextRect;
        private Rect buttonStatusRect;
        private Rect floatingTextRect;

        private IObjective objective;
        #endregion

        public static GUISkin Skin;
        
        #region Update & Gui variables
        private StateMachine sm;

        /// <summary>
        /// Horizontal scale of the button, kept between 0.01 and 1. After the matrix is reset, it
        /// also sets the alpha of the button's text.
        /// </summary>
        private float buttonScaleProgress = 1.0f;
        /// <summary>
        /// At 0 the white cover is fully opaque, and at 1 it is fully transparent.
        /// </summary>
        private float buttonAlphaProgress;

        protected bool buttonVisible;
        protected bool detailsVisible;
        protected bool isDismissed;
        protected bool whiteCoverVisible;

        protected bool isActive;
        protected bool floatingVisible;

        protected bool buttonExpanded;

        // per-char floating text
        protected FloatLerp floatingAlphaLerp;

        private RichTextControl detailTextControl;

        /// <summary>
        /// Typewriter state: how many characters of myName have been copied, when the next one is
        /// due, the caret blink flag, and the visible text, which may have had leading lines
        /// dropped.
        /// </summary>
        int floatingNumChars;
        float floatingTimeNextChar;
        bool floatingCaretVisible;
        string floatingCachedText;
        #endregion // Update & Gui variables
       
        /// <summary>
        /// Caption and description are localised once, here, while the status is read from the
        /// objective on every draw.
        /// </summary>
        public ObjectiveInfo(Rect rect, Func<Rect> getDetailRect, IObjective objective, GUIStyle textStyle)
        {
            this.myRect = rect;
            this.myName = Loc.get(objective.GetCaption());
            this.myDesc = Loc.get(objective.GetDescription());
            this.objective = objective;

            // inner rects

            this.buttonRect = myRect;

            buttonCaptionTextRect = new Rect(
                myRect.x + 10,
                myRect.y,
                myRect.width - myRect.height,
                myRect.height
                );

            buttonTextRect = new Rect(
                myRect.x + 10,
                myRect.y,
                myRect.width - myRect.height,
                myRect.height
                );

            // The status line sits 26px below the caption and name, which share one rect inset
            // 10px from the slot's left edge.
            buttonStatusRect = new Rect(myRect.x + 10, myRect.y + 26, myRect.width - myRect.height, myRect.height);

            floatingAlphaLerp = new FloatLerp(1, floatingAlphaChangeSpeed, () => Time.time);

            // The floating text area spans the full screen width and the top half of the screen;
            // only its x is recomputed per draw.
            floatingTextRect = new Rect(0, 0, Screen.width, Screen.height / 2);

            // Every entry starts in the floating caption state, with the button hidden.
            sm = new StateMachine(new StateMachine.State(state_floatingInfo));

            isDismissed = false;

            floatingNumChars = 0;
            // The first character appears 0.2 s after construction.
            floatingTimeNextChar = Time.time + 0.2f;
            floatingCachedText = string.Empty;

            // The description is laid out once, wrapped to the slot width less both margins; OnGUI
            // later sizes the details panel from this control's height.
            detailTextControl = new RichTextControl();
            // 5px margins all over the place
            detailTextControl.SetText(myDesc, textStyle, myRect.width - 10);

            this.getDetailRect = getDetailRect;
        }

        #region Destructive actions : Dismiss

        /// <summary>
        /// Jumps to the disappear animation from any state, including while the caption is still
        /// typing; state_invisible then sets isDismissed.
        /// </summary>
        public void Dismiss()
        {
            sm.SwitchState(new StateMachine.State(state_disappear));
        }

        #endregion

        #region Helper rects

        protected Rect DesiredRect
        {
            get
            {
                return myRect;
            }
        }


        #endregion

        #region is it still visible

        /// <summary>
        /// True only after the disappear animation has ended in state_invisible; the owner polls
        /// this to empty its slot.
        /// </summary>
        public bool IsDismissed
        {
            get
            {
                return !buttonVisible && !whiteCoverVisible && isDismissed;
            }
        }

        #endregion // still visible

        #region states

        /// <summary>
        /// Final state: nothing switches out of it.
        /// </summary>
        void state_invisible()
        {
            if (sm.EnterState)
            {
                isDismissed = true;
                buttonVisible = false;
                whiteCoverVisible = false;
            }
        }

        /// <summary>
        /// Keeps the floating text fully opaque while the name types out and holds for the sustain
        /// time. For example, a 20-character name waits 20 × 0.05 + 1 = 2 s before the fade starts
        /// and the button begins to appear.
        /// </summary>
        void state_floatingInfo()
        {
            if (sm.EnterState)
            {
                buttonVisible = false;
                whiteCoverVisible = false;
            }

            floatingAlphaLerp.SetInstantly(1);

            if (sm.TimeInState > myName.Length * floatingCharAppearDelay + floatingObjectiveInfoSustainTime)
            {
                floatingAlphaLerp.LerpTo(0);
                sm.SwitchState(new StateMachine.State(state_buttonAppear));
            }
        }

        /// <summary>
        /// Trace at 0.1 s: (0.4 − 0.1) / 0.4 = 0.75, so scale is 1 − 1.5, clamped to 0.01, and
        /// alpha progress is 0.25. At 0.3 s, scale is 0.5 and alpha progress is 0.75. The button
        /// stays a sliver for the first 0.2 s, then widens while the cover fades.
        /// </summary>
        void state_buttonAppear()
        {
            if (sm.EnterState)
            {
                buttonVisible = true;
                whiteCoverVisible = true;
            }

            buttonScaleProgress = Mathf.Clamp(1 - (ButtonAnimationDuration - sm.TimeInState) / ButtonAnimationDuration * 2, 0.01f, 1);
            buttonAlphaProgress = Mathf.Clamp01(1 - (ButtonAnimationDuration - sm.TimeInState) / ButtonAnimationDuration);

            if (sm.TimeInState > ButtonAnimationDuration)
            {
                // Snaps to the end values, since the last computed frame usually falls short of
                // exactly 1.
                buttonAlphaProgress = buttonScaleProgress = 1;
                sm.SwitchState(new StateMachine.State(state_visible));
            }
        }

        /// <summary>
        /// Mirror of state_buttonAppear. At 0.1 s, scale stays clamped at 1 (0.75 × 2) and alpha
        /// progress is 0.75. At 0.3 s, scale is 0.5 and alpha progress is 0.25. The cover whitens
        /// over the whole 0.4 s, and the button narrows only in the second half.
        /// </summary>
        void state_disappear()
        {
            if (sm.EnterState)
            {
                buttonVisible = true;
                whiteCoverVisible = true;
            }

            buttonScaleProgress = Mathf.Clamp((ButtonAnimationDuration - sm.TimeInState) / ButtonAnimationDuration * 2, 0.01f, 1);
            buttonAlphaProgress = Mathf.Clamp01((ButtonAnimationDuration - sm.TimeInState) / ButtonAnimationDuration);

            if (sm.TimeInState > ButtonAnimationDuration)
            {
                buttonAlphaProgress = buttonScaleProgress = 0;
                sm.SwitchState(new StateMachine.State(state_invisible));
            }
        }


        /// <summary>
        /// isActive is true only while this state runs.
        /// </summary>
        void state_visible()
        {
            if (sm.EnterState)
            {
                whiteCoverVisible = false;
                buttonVisible = true;
                isActive = true;
            }
            if (sm.ExitState)
            {
                isActive = false;
            }
        }

        #endregion // states

        #region Update

        /// <summary>
        /// Called from the owner's Update once per frame; this advances the state timers and the
        /// floating text fade.
        /// </summary>
        public void Update()
        {
            sm.Update();
            floatingAlphaLerp.Update();
        }

        #endregion // update

        #region OnGUI

        /// <summary>
        /// Runs for every GUI event, several times per frame, so steps that must happen once are
        /// guarded by event type or by due time.
        /// </summary>
        public void OnGUI(
            GUIStyle buttonStyle,
            GUIStyle floatingStyle,
            GUIStyle buttonCaptionStyle,
            GUIStyle objectiveDetailsStyle,
            GUIStyle buttonLabelStyle,
            GUIStyle buttonStatusStyle,
            GUIStyle coverStyle)
        {
            if (buttonVisible)
            {
                // Scales only horizontally, pivoting on the left edge's midpoint, so the button
                // grows rightwards. The matrix stays in effect until it is reset below.
                GUIUtility.ScaleAroundPivot(new Vector2(buttonScaleProgress, 1), new Vector2(buttonRect.x, buttonRect.center.y));

                GUI.color = Color.white;
                // The empty box carries the tooltip key that the hover check at the end of this
                // method compares against.
                GUI.Box(
                    buttonRect,
                    new GUIContent(string.Empty, "objective_tooltip"),
                    buttonStyle);

                // As buttonAlphaProgress rises from 0 to 1, the cover goes from opaque white to
                // transparent.
                GUI.color = Color.Lerp(Color.white, new Color(1, 1, 1, 0), buttonAlphaProgress);
                if (whiteCoverVisible)
                {
                    GUI.Box(buttonRect, string.Empty, coverStyle);
                }

                GUI.color = Color.white;

                // draw details if needed, alpha should be 1 at this point
                if (detailsVisible)
                {
                    // The height from the owner is replaced by the wrapped text's height plus 10
                    // for the top and bottom margins.
                    Rect displayRect = getDetailRect();
                    displayRect.height = detailTextControl.GetHeight() + 10;

                    GUI.BeginGroup(displayRect, objectiveDetailsStyle);
                    detailTextControl.OnGUI(new Rect(5, 5, displayRect.width - 10, displayRect.height - 10));
                    GUI.EndGroup();
                }

                // Resetting the matrix keeps the labels unscaled; they fade with
                // buttonScaleProgress instead of being squeezed.
                GUI.matrix = Matrix4x4.identity;

                var textColor = Color.Lerp(new Color(1, 1, 1, 0), Color.white, buttonScaleProgress);

                Rect recalc_buttonCaptionTextRect = buttonCaptionTextRect;
                Rect recalc_buttonTextRect = buttonTextRect;

                // With no status line, the caption and name are drawn 5px lower.
                if (objective.GetStatus() == null)
                {
                    recalc_buttonTextRect.y += 5;
                    recalc_buttonCaptionTextRect.y += 5;
                }

                Utilities.PrintOutlineString(recalc_buttonCaptionTextRect, Loc.get("current_objective"), textColor, buttonCaptionStyle);
                Utilities.PrintOutlineString(recalc_buttonTextRect, myName, textColor, buttonLabelStyle);
                if (objective.GetStatus() != null)
                {
                    Utilities.PrintOutlineString(buttonStatusRect, objective.GetStatus(), textColor, buttonStatusStyle);
                }
            }

            // Drawn while the fade value is above zero, which lasts past the floating state until
            // the fade reaches 0.
            if (floatingAlphaLerp.Value > 0)
            {
                // The caret toggles only on Layout events, so it changes at most once per frame
                // even though OnGUI runs several times per frame. It flips every 15th frame and is
                // forced off once the whole name is typed.
                if (Event.current.type == EventType.Layout)
                {
                    if (Time.frameCount % 15 == 0)
                    {
                        floatingCaretVisible = !floatingCaretVisible;
                    }
                    if (floatingNumChars == myName.Length)
                    {
                        floatingCaretVisible = false;
                    }
                }

                // At most one character is appended per call once its due time passes. Delays
                // build on the previous due time, not on the current time: a normal gap is 0.05 s,
                // a space as the next character makes it 0.1 s, and a newline makes it 0.55 s.
                if (Time.time > floatingTimeNextChar && floatingNumChars < myName.Length)
                {
                    floatingCachedText += myName[floatingNumChars];

                    floatingNumChars++;
                    if (floatingNumChars < myName.Length)
                    {
                        floatingTimeNextChar += timeBetweenChars;

                        if (myName[floatingNumChars] == ' ') floatingTimeNextChar += timeBetweenChars;

                        if (myName[floatingNumChars] == '\n')
                        {
                            floatingTimeNextChar += timeNewLine;
                            // When the typed text grows taller than the slot height, its first
                            // line is dropped, so the block scrolls upwards.
                            if (floatingStyle.CalcSize(new GUIContent(floatingCachedText)).y > DesiredRect.height)
                            {
                                floatingCachedText = floatingCachedText.Substring(floatingCachedText.IndexOf('\n') + 1);
                            }
                        }
                    }
                }

                var textColor = new Color(1, 1, 1, floatingAlphaLerp.Value);
                string text = floatingCachedText + (floatingCaretVisible ? "_" : string.Empty);

                // Centring uses the full name's width, not the typed part, so the text does not
                // drift as characters appear. For example, a 1920px screen and a 400px name give x
                // 760.
                floatingTextRect.x = Screen.width / 2 - floatingStyle.CalcSize(new GUIContent(myName)).x / 2;

                Utilities.PrintOutlineString(floatingTextRect, text, textColor, floatingStyle);
            }

            // Hover is read only on Repaint, where GUI.tooltip reports the box under the mouse.
            // detailsVisible only matters while buttonVisible is true, and the panel shows from
            // the next draw after the hover is seen.
            if (myDesc != null)
            {
                if (myDesc != null && !detailsVisible && Event.current.type == EventType.Repaint && GUI.tooltip == "objective_tooltip")
                {
                    detailsVisible = true;
                }
                else if (detailsVisible && Event.current.type == EventType.Repaint && GUI.tooltip != "objective_tooltip")
                {
                    detailsVisible = false;
                }
            }
        }


        #endregion // OnGUI
    }

    /// <summary>
    /// Optional objectives panel: one button that collects every objective passed in. It shows a
    /// row of boxes for the success count and, on hover, a list with each caption and status. It
    /// skips the floating caption and starts in the grow-in animation; its other states and timings
    /// match ObjectiveInfo.
    /// </summary>
    public class OptionalObjectiveInfo
    {
        const float ButtonAnimationDuration = 0.4f;
        const float RectMovementSpeed = 200;

        private Rect myRect;
        /// <summary>
        /// Filled through as-casts, so an objective of another type becomes a null entry.
        /// </summary>
        private List<OptionalObjective> objectiveList = new List<OptionalObjective>();
        private Func<Rect> getDetailRect;

        #region Styles
        private Rect buttonRect;
        private Rect buttonCaptionTextRect;
        #endregion

        public static GUISkin Skin;

        #region Update & Gui variables
        private StateMachine sm;

        private float buttonScaleProgress = 1.0f;
        private float buttonAlphaProgress;

        protected bool buttonVisible;
        protected bool detailsVisible;
        protected bool isDismissed;
        protected bool whiteCoverVisible;

        protected bool isActive;
        #endregion // Update & Gui variables

        private GUIStyle efficiencyBoxPositiveStyle;
        private GUIStyle efficiencyBoxNegativeStyle;

        public OptionalObjectiveInfo(Rect rect, Func<Rect> getDetailRect, IObjective objective, GUIStyle textStyle,
            GUIStyle efficiencyBoxPositive, GUIStyle efficiencyBoxNegative)
        {
            this.myRect = rect;
            this.getDetailRect = getDetailRect;

            objectiveList.Add(objective as OptionalObjective);

            // inner rects

            this.buttonRect = myRect;

            sm = new StateMachine(new StateMachine.State(state_buttonAppear));

            isDismissed = false;

            this.efficiencyBoxPositiveStyle = efficiencyBoxPositive;
            this.efficiencyBoxNegativeStyle = efficiencyBoxNegative;
        }

        /// <summary>
        /// Appends without restarting any animation; the new entry shows from the next draw.
        /// </summary>
        public void Add(IObjective objective)
        {
            objectiveList.Add(objective as OptionalObjective);
        }

        #region Destructive actions : Dismiss

        public void Dismiss()
        {
            sm.SwitchState(new StateMachine.State(state_disappear));
        }

        #endregion

        #region Helper rects

        protected Rect DesiredRect
        {
            get
            {
                return myRect;
            }
        }


        #endregion

        #region is it still visible

        public bool IsDismissed
        {
            get
            {
                return !buttonVisible && !whiteCoverVisible && isDismissed;
            }
        }

        #endregion // still visible

        #region states

        void state_invisible()
        {
            if (sm.EnterState)
            {
                isDismissed = true;
                buttonVisible = false;
                whiteCoverVisible = false;
            }
        }

        void state_buttonAppear()
        {
            if (sm.EnterState)
            {
                buttonVisible = true;
                whiteCoverVisible = true;
            }

            buttonScaleProgress = Mathf.Clamp(1 - (ButtonAnimationDuration - sm.TimeInState) / ButtonAnimationDuration * 2, 0.01f, 1);
            buttonAlphaProgress = Mathf.Clamp01(1 - (ButtonAnimationDuration - sm.TimeInState) / ButtonAnimationDuration);

            if (sm.TimeInState > ButtonAnimationDuration)
            {
                buttonAlphaProgress = buttonScaleProgress = 1;
                sm.SwitchState(new StateMachine.State(state_visible));
            }
        }

        void state_disappear()
        {
            if (sm.EnterState)
            {
                buttonVisible = true;
                whiteCoverVisible = true;
            }

            buttonScaleProgress = Mathf.Clamp((ButtonAnimationDuration - sm.TimeInState) / ButtonAnimationDuration * 2, 0.01f, 1);
            buttonAlphaProgress = Mathf.Clamp01((ButtonAnimationDuration - sm.TimeInState) / ButtonAnimationDuration);

            if (sm.TimeInState > ButtonAnimationDuration)
            {
                buttonAlphaProgress = buttonScaleProgress = 0;
                sm.SwitchState(new StateMachine.State(state_invisible));
            }
        }


        void state_visible()
        {
            if (sm.EnterState)
            {
                whiteCoverVisible = false;
                buttonVisible = true;
                isActive = true;
            }
            if (sm.ExitState)
            {
                isActive = false;
            }
        }

        #endregion // states

        #region Update

        public void Update()
        {
            sm.Update();
        }

        #endregion // update

        #region OnGUI

        public void OnGUI(
            GUIStyle buttonStyle,
            GUIStyle buttonCaptionStyle,
            GUIStyle buttonLabelStyle,
            GUIStyle objectiveNameStyle,
            GUIStyle buttonStatusStyle,
            GUIStyle objectiveDetailsStyle,
            GUIStyle coverStyle)
        {
            if (buttonVisible)
            {
                GUIUtility.ScaleAroundPivot(new Vector2(buttonScaleProgress, 1), new Vector2(buttonRect.x, buttonRect.center.y));

                // The button background is drawn at half opacity, unlike the main objective's
                // opaque one.
                GUI.color = new Color(1, 1, 1, 0.5f);
                GUI.Box(
                    buttonRect,
                    new GUIContent(string.Empty, "optional_tooltip"),
                    buttonStyle);

                GUI.color = Color.white;

                // The boxes show how many objectives succeeded, not which ones: the first count
                // boxes are positive and the rest negative. For example, three objectives with one
                // success draw positive, negative, negative at x offsets 10, 45 and 80.
                int count = 0;

                foreach (var obj in objectiveList)
                {
                    count += obj.GetCachedResult() == ObjectiveResult.Success ? 1 : 0;
                }
                
                // The caption sits 2px below the slot top, and the row of boxes sits 20px below
                // it.
                Rect captionRect = new Rect(myRect.x + 10, myRect.y + 2, myRect.width - myRect.height, myRect.height);
                Rect buttonBoxRect = new Rect(myRect.x + 10, myRect.y + 20, 30, 10);

                for (int i = 0; i < objectiveList.Count; ++i)
                {
                    if (i < count)
                    {
                        GUI.Box(buttonBoxRect, string.Empty, efficiencyBoxPositiveStyle);
                    }
                    else
                    {
                        GUI.Box(buttonBoxRect, string.Empty, efficiencyBoxNegativeStyle);
                    }
                    buttonBoxRect.x += buttonBoxRect.width + 5;
                }

                GUI.color = Color.Lerp(Color.white, new Color(1, 1, 1, 0), buttonAlphaProgress);
                if (whiteCoverVisible)
                {
                    GUI.Box(buttonRect, string.Empty, coverStyle);
                }

                GUI.color = Color.white;

                GUI.matrix = Matrix4x4.identity;

                var textColor = Color.Lerp(new Color(1, 1, 1, 0), Color.white, buttonScaleProgress);

                Utilities.PrintOutlineString(captionRect, Loc.get("optional_objectives").ToLower(), textColor, buttonCaptionStyle);
                
                if (detailsVisible)
                {
                    try
                    {
                        Rect displayRect = getDetailRect();
                        // The width is at least the owner's 320 and widens to fit the longest
                        // caption plus 60, covering the 50px text indent and a 10px right margin.
                        float textWidth = displayRect.width;

                        for (int i = 0; i < objectiveList.Count; ++i)
                        {
                            textWidth = Mathf.Max(textWidth, objectiveNameStyle.CalcSize(new GUIContent(objectiveList[i].GetCaption())).x + 50 + 10);
                        }

                        displayRect.width = textWidth;

                        float captionHeight = 0;
                        float podHeight = 30;

                        // Each objective takes a 30px pod, plus 10 for padding; three objectives
                        // give 100px. With captionHeight at zero there is no header row.
                        float displayHeight = objectiveList.Count * podHeight + captionHeight + 10;

                        displayRect.height = displayHeight;

                        GUI.BeginGroup(displayRect, objectiveDetailsStyle);

                        float podCurrentY = 5;

                        for (int i = 0; i < objectiveList.Count; ++i)
                        {
                            GUIStyle podStyle = null;
                            Color captionColor, statusColor;

                            // Succeeded entries get a white caption and status with a positive
                            // box; all others get a gray caption, a red status and a negative box.
                            if (objectiveList[i].GetCachedResult() == ObjectiveResult.Success)
                            {
                                podStyle = efficiencyBoxPositiveStyle;
                                captionColor = statusColor = Color.white;
                            }
                            else
                            {
                                podStyle = efficiencyBoxNegativeStyle;
                                captionColor = Color.gray;
                                statusColor = Color.red;

                            }

                            // Within a pod, the box is 10px in and 5px down, the caption is at the
                            // pod top, and the status is 10px lower; both texts are 50px from the
                            // left.
                            GUI.Box(new Rect(10, podCurrentY + 5, 30, 10), string.Empty, podStyle);

                            GUI.color = captionColor;
                            GUI.Label(new Rect(50, podCurrentY, displayRect.width - 50, 15), objectiveList[i].GetCaption(), objectiveNameStyle);
                            
                            GUI.color = statusColor;
                            GUI.Label(new Rect(50, podCurrentY + 10, displayRect.width - 50, 15), objectiveList[i].GetStatus(), buttonStatusStyle);
                            GUI.color = Color.white;
                            
                            podCurrentY += podHeight;
                        }

                        GUI.EndGroup();
                    }
                    catch (Exception e)
                    {
                        // An exception while drawing the list is logged, and the rest of OnGUI
                        // still runs.
                        Debug.Log("Exception " + e);
                    }
                }

                // This hover check runs only while the button is visible, so a hidden panel keeps
                // its last detailsVisible value.
                if (!detailsVisible && Event.current.type == EventType.Repaint && GUI.tooltip == "optional_tooltip")
                {
                    detailsVisible = true;
                }
                else if (detailsVisible && Event.current.type == EventType.Repaint && GUI.tooltip != "optional_tooltip")
                {
                    detailsVisible = false;
                }
            }
        }


        #endregion // OnGUI
    }

    #region Fields
    /// <summary>
    /// Heights of the two button slots; getDetailRect also uses them to place the details panel
    /// below a slot.
    /// </summary>
    const int ObjectiveHeight = 45;
    const int OptionalObjectiveHeight = 35;

    /// <summary>
    /// The floating caption holds for 1 s after the last character's nominal time before fading.
    /// </summary>
    const float floatingObjectiveInfoSustainTime = 1;
    const float floatingCharAppearDelay = timeBetweenChars;
    /// <summary>
    /// Passed to FloatLerp as the speed for the floating text fade.
    /// </summary>
    const float floatingAlphaChangeSpeed = 0.5f;

    const float timeBetweenChars = 0.05f;
    const float timeNewLine = 0.5f;

    /// <summary>
    /// Slot 0 holds the current objective. Slot 1 holds a newly set one while the previous entry in
    /// slot 0 plays its disappear animation.
    /// </summary>
    private ObjectiveInfo[] objectives = new ObjectiveInfo[2] { null, null };
    private Rect objectiveSlot = new Rect();

    private Rect optionalObjectiveSlot;

    private static ObjectivesUI instance;

    #region Styles

    private OptionalObjectiveInfo optionalObjectives;
    #endregion

    private GUIStyle objectiveWhiteButtonStyle;
    private GUIStyle objectiveCaptionStyle;
    private GUIStyle objectiveDetailsStyle;
    private GUIStyle objectiveDetailsTextStyle;
    private GUIStyle objectiveLabelStyle;
    private GUIStyle objectiveStatusStyle;
    private GUIStyle objectiveCoverStyle;
    private GUIStyle objectiveFloatingStyle;

    private GUIStyle optionalObjectiveCaptionStyle;
    private GUIStyle optionalObjectiveNameStyle;
    private GUIStyle optionalObjectiveStatusStyle;

    private GUIStyle efficiencyBoxPositiveStyle;
    private GUIStyle efficiencyBoxNegativeStyle;

    #endregion // Fields
    /// <summary>
    /// The height of 10 is a placeholder that both callers replace. With the slots from Awake, the
    /// panel's top is at y 182 when optional objectives exist and at 145 otherwise.
    /// </summary>
    private Rect getDetailRect()
    {
        if (optionalObjectives != null)
        {
            // pojedynczy objective musi "zejsc" pod siebie
            return new Rect(optionalObjectiveSlot.x, optionalObjectiveSlot.y + OptionalObjectiveHeight, 320, 10);
        }
        return new Rect(objectiveSlot.x, objectiveSlot.y + ObjectiveHeight, 320, 10);
    }

    #region MonoBehaviour methods

    void Awake()
    {
        instance = this;

        // The objective slot spans y 100 to 145, and the optional slot starts 2px lower at 147.
        objectiveSlot = new Rect(0, 100, 300, ObjectiveHeight);
        optionalObjectiveSlot = new Rect(0, 147, 300, OptionalObjectiveHeight);
    }

    /// <summary>
    /// Dismissed entries are dropped first. Slot 1 then moves into slot 0 once slot 0 is empty, so
    /// the newest objective becomes current after the old one's animation ends.
    /// </summary>
    void Update()
    {
        for (int i = 0; i < 2; ++i)
            if (objectives[i] != null)
            {
                objectives[i].Update();

                if (objectives[i].IsDismissed) objectives[i] = null;
            }

        if (objectives[0] == null && objectives[1] != null)
        {
            objectives[0] = objectives[1];
            objectives[1] = null;
        }

        if (optionalObjectives != null)
        {
            optionalObjectives.Update();
        }
    }

    void OnGUI()
    {
        // Both slots draw at the same rect, with slot 1 drawn over slot 0.
        for (int i = 0; i < 2; ++i)
        {
            if (objectives[i] != null)
                objectives[i].OnGUI(
                    instance.objectiveWhiteButtonStyle,
                    instance.objectiveFloatingStyle,
                    instance.objectiveCaptionStyle,
                    instance.objectiveDetailsStyle,
                    instance.objectiveLabelStyle,
                    instance.objectiveStatusStyle,
                    instance.objectiveCoverStyle);
        }

        // The optional panel draws after the main entries, so its details list lies over them.
        if (optionalObjectives != null)
            optionalObjectives.OnGUI(
                instance.objectiveWhiteButtonStyle,
                instance.optionalObjectiveCaptionStyle,
                instance.optionalObjectiveStatusStyle,
                instance.optionalObjectiveNameStyle,
                instance.objectiveStatusStyle,
                instance.objectiveDetailsStyle,
                instance.objectiveCoverStyle);
    }

    #endregion

    #region API 

    /// <summary>
    /// Styles are fetched from the skins the first time they are needed and cached on the instance
    /// for later calls.
    /// </summary>
    public static void Set(IObjective objective)
    {
        if (instance.objectiveWhiteButtonStyle == null)
        {
            instance.objectiveWhiteButtonStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Notifications: White Button");
        }

        if (instance.objectiveLabelStyle == null)
        {
            instance.objectiveLabelStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Objective: Text");
        }

        if (instance.objectiveStatusStyle == null)
        {
            instance.objectiveStatusStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Objective: Status");
        }

        if (instance.objectiveCaptionStyle == null)
        {
            instance.objectiveCaptionStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Objective: Caption");
        }

        if (instance.objectiveDetailsStyle == null)
        {
            instance.objectiveDetailsStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Selection Box");
        }

        if (instance.objectiveDetailsTextStyle == null)
        {
            instance.objectiveDetailsTextStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Tutorial Window: Text Label");
        }

        if (instance.objectiveCoverStyle == null)
        {
            instance.objectiveCoverStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Notifications: Cover");
        }

        if (instance.objectiveFloatingStyle == null)
        {
            instance.objectiveFloatingStyle = GameUI.Skin.GetStyle("InGame: Objective Label");
        }

        // The current objective shrinks out in 0.4 s, while the new one, sharing the same rect,
        // keeps its button hidden for at least its 1 s floating phase.
        if (instance.objectives[0] != null)
        {
            instance.objectives[0].Dismiss();
        }

        // An entry already waiting in slot 1 is replaced without a disappear animation.
        instance.objectives[1] = new ObjectiveInfo(instance.objectiveSlot, instance.getDetailRect, objective, instance.objectiveDetailsTextStyle);

        SoundsManager.TriggerOneShotEvent("GUI:NewObjective");
    }

    /// <summary>
    /// Dismisses only slot 0; an entry waiting in slot 1 is still promoted and shown later.
    /// </summary>
    public static void Clear()
    {
        if (instance.objectives[0] != null)
        {
            instance.objectives[0].Dismiss();
        }
    }

    /// <summary>
    /// The first call creates the panel at the optional slot, and later calls append to it.
    /// Creating the panel also moves where getDetailRect places the main objective's details.
    /// </summary>
    public static void AddOptional(IObjective objective)
    {
        if (instance.objectiveWhiteButtonStyle == null)
        {
            instance.objectiveWhiteButtonStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Notifications: White Button");
        }

        if (instance.objectiveCoverStyle == null)
        {
            instance.objectiveCoverStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Notifications: Cover");
        }

        if (instance.optionalObjectiveCaptionStyle == null)
        {
            instance.optionalObjectiveCaptionStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Optional Objective: Caption");
        }

        if (instance.optionalObjectiveNameStyle == null)
        {
            instance.optionalObjectiveNameStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Optional Objective: Name");
        }

        if (instance.optionalObjectiveStatusStyle == null)
        {
            instance.optionalObjectiveStatusStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Notifications: Label");
        }

        if (instance.efficiencyBoxPositiveStyle == null)
        {
            instance.efficiencyBoxPositiveStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Mission Summary: Efficiency Box Positive");
        }

        if (instance.efficiencyBoxNegativeStyle == null)
        {
            instance.efficiencyBoxNegativeStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Mission Summary: Efficiency Box Negative");
        }

        if (instance.optionalObjectives == null)
        {
            instance.optionalObjectives = new OptionalObjectiveInfo(instance.optionalObjectiveSlot, instance.getDetailRect, objective as OptionalObjective, instance.objectiveDetailsTextStyle, instance.efficiencyBoxPositiveStyle, instance.efficiencyBoxNegativeStyle);
        }
        else
        {
            instance.optionalObjectives.Add(objective);
        }
    }
    #endregion // API
    /// <summary>
    /// Clears the static reference, after which the static API can no longer reach this component.
    /// </summary>
    public override void ReleaseInstance()
    {
        instance = null;
    }
}
