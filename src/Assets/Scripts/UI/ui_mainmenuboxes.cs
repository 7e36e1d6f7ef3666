/*
 * Immediate-mode GUI controls for the main menu, each deriving from UIControl: the constructor
 * passes a rect, text and delay to the base and looks up its GUIStyles from UIControl.Skin by
 * name. Each control then overrides OnGUIContent, and all but the countdown override OnGUICover to
 * paint a white cover box over DesiredRect. The base class decides when these are called. Actor,
 * player and difficulty boxes draw a half-transparent slot with a name and a colored square. The
 * lobby box turns a click into a callback carrying the room. The label classes show typed-out
 * text, delegate-driven text or rich text.
 */
using System;
using ExitGames.Client.Photon.LoadBalancing;
using UnityEngine;

/// <summary>
/// Slot for one actor in a game setup list; a null actor draws an "empty" slot instead of name,
/// rank and color square.
/// </summary>
class MainMenuActorBox : UIControl
{
    public GalaxyAtWarActor myActorInfo;
    /// <summary>
    /// The styles are static, so every MainMenuActorBox shares them. The first constructor call
    /// loads them, which means UIControl.Skin must already be usable at that point.
    /// </summary>
    public static GUIStyle boxStyle = null;
    public static GUIStyle boxReadyStyle = null;
    public static GUIStyle boxWhiteCoverStyle = null;
    public static GUIStyle playerNameStyle = null;

    public MainMenuActorBox(Rect rect, GalaxyAtWarActor actorInfo, float delay)
        : base(rect, string.Empty, delay)
    {
        // The null checks make later instances reuse the cached styles instead of looking them up
        // again.
        if (MainMenuActorBox.boxStyle == null)
        {
            MainMenuActorBox.boxStyle = UIControl.Skin.GetStyle("MainMenu: Player Box");
        }

        if (MainMenuActorBox.boxReadyStyle == null)
        {
            MainMenuActorBox.boxReadyStyle = UIControl.Skin.GetStyle("MainMenu: Player Box Ready");
        }

        if (MainMenuActorBox.boxWhiteCoverStyle == null)
        {
            MainMenuActorBox.boxWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Box White Cover");
        }

        if (MainMenuActorBox.playerNameStyle == null)
        {
            MainMenuActorBox.playerNameStyle = UIControl.Skin.GetStyle("MainMenu: Player Box Name");
        }

        myActorInfo = actorInfo;
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;

        if (myActorInfo != null)
        {
            // The background box is drawn at half alpha; the color is reset to white before the
            // name so the text stays fully opaque.
            GUI.color = new Color(1, 1, 1, 0.5f);
            GUI.Box(DesiredRect, string.Empty, boxStyle);
            GUI.color = Color.white;
            GUI.Label(DesiredRect, myActorInfo.Name, playerNameStyle);

            // Only non-human actors get a rank icon, chosen by their difficulty index. The icon is
            // centred vertically with y = rect.y + rect.height/2 - tex.height/2; texture height is
            // an int, so for a 60-high rect and a 33-pixel texture the offset is 30 - 16 = 14.
            if (!myActorInfo.IsHuman)
            {
                Texture ranktexture = GameUI.GetRankTexture(myActorInfo.MyDifficultyIndex);

                if (ranktexture != null)
                {
                    GUI.DrawTexture(new Rect(DesiredRect.x + 10, DesiredRect.y + DesiredRect.height / 2 - ranktexture.height / 2, ranktexture.width, ranktexture.height), ranktexture);
                }

            }

            // The local human's square is tinted with the friend color and every other actor's
            // with the foe color.
            if (myActorInfo == GalaxyAtWarClient.LocalHumanActor)
            {
                GUI.color = GalaxyAtWarVisualizator.Color_Friend;
            }
            else
            {
                GUI.color = GalaxyAtWarVisualizator.Color_Foe;
            }

            // The square sits inside the right end of the slot with a 10-pixel inset and side
            // height - 20; for a rect (0,0,300,60) it is (250,10,40,40). The tinted cover is drawn
            // first and the white-drawn frame of boxStyle over it, so swapping these two calls
            // would hide the tint.
            GUI.Box(new Rect(DesiredRect.x + DesiredRect.width - DesiredRect.height + 10, DesiredRect.y + 10, DesiredRect.height - 20, DesiredRect.height - 20), string.Empty, boxWhiteCoverStyle);

            GUI.color = Color.white;
            GUI.Box(new Rect(DesiredRect.x + DesiredRect.width - DesiredRect.height + 10, DesiredRect.y + 10, DesiredRect.height - 20, DesiredRect.height - 20), string.Empty, boxStyle);
        }
        else
        {
            // Empty slot: both the background and the localized "empty" label are drawn at half
            // alpha, and the color is then reset so later GUI calls are not faded.
            GUI.color = new Color(1, 1, 1, 0.5f);
            GUI.Box(DesiredRect, string.Empty, boxStyle);
            GUI.Label(DesiredRect, Loc.get("empty"), playerNameStyle);
            GUI.color = Color.white;
        }
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, string.Empty, boxWhiteCoverStyle);
    }
}

/// <summary>
/// Multiplayer Actor box that just draw a box with the color of the actor.
/// </summary>
class MultiActorBox : UIControl
{
    /// <summary>
    /// Shared static styles, loaded by the first constructor call; boxStyle is loaded but
    /// OnGUIContent only draws with boxWhiteCoverStyle.
    /// </summary>
    public GalaxyAtWarActor myActorInfo;
    public static GUIStyle boxStyle = null;
    public static GUIStyle boxWhiteCoverStyle = null;

    public MultiActorBox(Rect rect, GalaxyAtWarActor actorInfo, float delay)
        : base(rect, string.Empty, delay)
    {
        if (MultiActorBox.boxStyle == null)
        {
            MultiActorBox.boxStyle = UIControl.Skin.GetStyle("MainMenu: Player Box");
        }

        if (MultiActorBox.boxWhiteCoverStyle == null)
        {
            MultiActorBox.boxWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Box White Cover");
        }

        myActorInfo = actorInfo;
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;

        // With a null actor nothing is drawn as content.
        if (myActorInfo != null)
        {
            GUI.color = myActorInfo.MyColor;
            // The box starts rect.height pixels left of the right edge and is half the rect wide,
            // tinted with the actor's own color through the white cover style.
            GUI.Box(new Rect(DesiredRect.x + DesiredRect.width - DesiredRect.height, DesiredRect.y, DesiredRect.width / 2f, DesiredRect.height), string.Empty, boxWhiteCoverStyle);
        }
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, string.Empty, boxWhiteCoverStyle);
    }
}

/// <summary>
/// Shows a caption and a whole-second countdown; it has no cover override.
/// </summary>
class CountDownToStartGame : UIControl
{
    public static GUIStyle playerNameStyle = null;
    private float time;
    private string text = string.Empty;
    public CountDownToStartGame(Rect rect, string textToShow, float timeToStart, float delay)
        : base(rect, string.Empty, delay)
    {
        if (CountDownToStartGame.playerNameStyle == null)
        {
            CountDownToStartGame.playerNameStyle = UIControl.Skin.GetStyle("MainMenu: Stats Header Big");
        }

        // The code subtracts GalaxyAtWarTimer.time from this value, so timeToStart is used as a
        // moment on that clock, not as a duration. The added second moves the shown deadline: with
        // timeToStart 10, "1" shows until the timer passes 10.5, because ToString("0") rounds t to
        // the nearest whole number.
        this.time = timeToStart + 1;
        this.text = textToShow;
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;
        float t = time - GalaxyAtWarTimer.time;
        // Once the deadline has passed, the number stays at 0 instead of going negative.
        if (t <= 0)
        {
            t = 0;            
        }

        // The caption and the number use the same box size; the number is drawn 20 pixels lower.
        GUI.Box(new Rect(DesiredRect.x + DesiredRect.width - DesiredRect.height, DesiredRect.y, DesiredRect.width / 2f, DesiredRect.height), text, playerNameStyle);
        GUI.Box(new Rect(DesiredRect.x + DesiredRect.width - DesiredRect.height, DesiredRect.y + 20, DesiredRect.width / 2f, DesiredRect.height), t.ToString("0"), playerNameStyle);
    }
}

/// <summary>
/// Player slot built from just a nickname, with no actor object; its square is always the friend
/// color.
/// </summary>
class MainMenuSinglePlayerBox : UIControl
{
    private string nick;
    public static GUIStyle boxStyle = null;
    public static GUIStyle boxReadyStyle = null;
    public static GUIStyle boxWhiteCoverStyle = null;
    public static GUIStyle playerNameStyle = null;

    public MainMenuSinglePlayerBox(Rect rect, string playerNick, float delay)
        : base(rect, string.Empty, delay)
    {
        if (MainMenuSinglePlayerBox.boxStyle == null)
        {
            MainMenuSinglePlayerBox.boxStyle = UIControl.Skin.GetStyle("MainMenu: Player Box");
        }

        if (MainMenuSinglePlayerBox.boxReadyStyle == null)
        {
            MainMenuSinglePlayerBox.boxReadyStyle = UIControl.Skin.GetStyle("MainMenu: Player Box Ready");
        }

        if (MainMenuSinglePlayerBox.boxWhiteCoverStyle == null)
        {
            MainMenuSinglePlayerBox.boxWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Box White Cover");
        }

        if (MainMenuSinglePlayerBox.playerNameStyle == null)
        {
            MainMenuSinglePlayerBox.playerNameStyle = UIControl.Skin.GetStyle("MainMenu: Player Box Name");
        }

        this.nick = playerNick;
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;
        // The preceding white assignment is overwritten at once; the background is drawn at half
        // alpha as in the actor box.
        GUI.color = new Color(1, 1, 1, 0.5f);
        GUI.Box(DesiredRect, string.Empty, boxStyle);
        GUI.color = Color.white;
        GUI.Label(DesiredRect, nick, playerNameStyle);

        // Same right-end square as the actor box: tinted cover first, white boxStyle frame over
        // it.
        GUI.color = GalaxyAtWarVisualizator.Color_Friend;
        GUI.Box(new Rect(DesiredRect.x + DesiredRect.width - DesiredRect.height + 10, DesiredRect.y + 10, DesiredRect.height - 20, DesiredRect.height - 20), string.Empty, boxWhiteCoverStyle);

        GUI.color = Color.white;
        GUI.Box(new Rect(DesiredRect.x + DesiredRect.width - DesiredRect.height + 10, DesiredRect.y + 10, DesiredRect.height - 20, DesiredRect.height - 20), string.Empty, boxStyle);
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, string.Empty, boxWhiteCoverStyle);
    }
}

/// <summary>
/// Slot describing a difficulty level. An invalid descriptor draws the "empty" slot.
/// </summary>
class MainMenuDifficultyBox : UIControl
{
    private DifficultyDescriptor difficultyDescriptor;
    public static GUIStyle boxStyle = null;
    public static GUIStyle boxReadyStyle = null;
    public static GUIStyle boxWhiteCoverStyle = null;
    public static GUIStyle playerNameStyle = null;

    public MainMenuDifficultyBox(Rect rect, DifficultyDescriptor difficultyDesc, float delay)
        : base(rect, string.Empty, delay)
    {
        if (MainMenuDifficultyBox.boxStyle == null)
        {
            MainMenuDifficultyBox.boxStyle = UIControl.Skin.GetStyle("MainMenu: Player Box");
        }

        if (MainMenuDifficultyBox.boxReadyStyle == null)
        {
            MainMenuDifficultyBox.boxReadyStyle = UIControl.Skin.GetStyle("MainMenu: Player Box Ready");
        }

        if (MainMenuDifficultyBox.boxWhiteCoverStyle == null)
        {
            MainMenuDifficultyBox.boxWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Box White Cover");
        }

        if (MainMenuDifficultyBox.playerNameStyle == null)
        {
            MainMenuDifficultyBox.playerNameStyle = UIControl.Skin.GetStyle("MainMenu: Player Box Name");
        }

        this.difficultyDescriptor = difficultyDesc;
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;

        // IsValid chooses between the full slot and the empty one.
        if (difficultyDescriptor.IsValid)
        {
            GUI.color = new Color(1, 1, 1, 0.5f);
            GUI.Box(DesiredRect, string.Empty, boxStyle);
            GUI.color = Color.white;
            GUI.Label(DesiredRect, difficultyDescriptor.DifficultyName, playerNameStyle);

            // Unlike the actor box, the rank icon is drawn for every valid descriptor, looked up
            // by its difficultyIndex.
            Texture ranktexture = GameUI.GetRankTexture(difficultyDescriptor.difficultyIndex);

            if (ranktexture != null)
            {
                GUI.DrawTexture(new Rect(DesiredRect.x + 10, DesiredRect.y + DesiredRect.height / 2 - ranktexture.height / 2, ranktexture.width, ranktexture.height), ranktexture);
            }

            // The square is tinted with the descriptor's own color rather than friend or foe.
            GUI.color = difficultyDescriptor.MyColor;
            GUI.Box(new Rect(DesiredRect.x + DesiredRect.width - DesiredRect.height + 10, DesiredRect.y + 10, DesiredRect.height - 20, DesiredRect.height - 20), string.Empty, boxWhiteCoverStyle);

            GUI.color = Color.white;
            GUI.Box(new Rect(DesiredRect.x + DesiredRect.width - DesiredRect.height + 10, DesiredRect.y + 10, DesiredRect.height - 20, DesiredRect.height - 20), string.Empty, boxStyle);
        }
        else
        {
            GUI.color = new Color(1, 1, 1, 0.5f);
            GUI.Box(DesiredRect, string.Empty, boxStyle);
            GUI.Label(DesiredRect, Loc.get("empty"), playerNameStyle);
            GUI.color = Color.white;
        }
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, string.Empty, boxWhiteCoverStyle);
    }
}

/// <summary>
/// One room in the lobby list. When the room can be joined the slot is a button that passes the
/// room to the callback; otherwise it is a disabled box. A null room draws a disabled "empty" slot.
/// </summary>
class MainMenuLobbyGameBox : UIControl
{
    public RoomInfo myRoomInfo;
    private Action<RoomInfo> myAction;

    /// <summary>
    /// These static styles are shared by every lobby box, so changes made to them, such as
    /// roomInfoStyle's alignment, affect all instances until they are undone.
    /// </summary>
    public static GUIStyle boxStyle = null;
    public static GUIStyle boxWhiteCoverStyle = null;
    public static GUIStyle roomNameStyle = null;
    public static GUIStyle roomInfoStyle = null;

    public MainMenuLobbyGameBox(Rect rect, RoomInfo roomInfo, Action<RoomInfo> action, float delay)
        : base(rect, string.Empty, delay)
    {
        if (MainMenuLobbyGameBox.boxStyle == null)
        {
            MainMenuLobbyGameBox.boxStyle = UIControl.Skin.GetStyle("MainMenu: Room Box");
        }

        if (MainMenuLobbyGameBox.boxWhiteCoverStyle == null)
        {
            MainMenuLobbyGameBox.boxWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Box White Cover");
        }

        if (MainMenuLobbyGameBox.roomNameStyle == null)
        {
            MainMenuLobbyGameBox.roomNameStyle = UIControl.Skin.GetStyle("MainMenu: Room Name");
        }

        if (MainMenuLobbyGameBox.roomInfoStyle == null)
        {
            MainMenuLobbyGameBox.roomInfoStyle = UIControl.Skin.GetStyle("MainMenu: Room Info");
        }

        myRoomInfo = roomInfo;
        myAction = action;
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;

        if (myRoomInfo != null)
        {
            // The flags are read from the room's properties through GetProperty.
            bool isGameRunning = myRoomInfo.GetProperty<bool>(ERoomProperties.isGameRunning);
            bool isGameStarted = myRoomInfo.GetProperty<bool>(ERoomProperties.isGameStarted);
            bool isGameFinished = myRoomInfo.GetProperty<bool>(ERoomProperties.isGameFinished);

            // Human count comes from the room itself and AI count from a room property; both are
            // added together for the seat test and the player display.
            int humanCount = myRoomInfo.PlayerCount;
            int aiCount = myRoomInfo.GetProperty<int>(ERoomProperties.aiPlayersCount);
            int maxCount = myRoomInfo.GetProperty<int>(ERoomProperties.mapPlayerCount);


            // The last clause always holds once isGameRunning is false, so the button is active
            // exactly when there is a free seat and isGameRunning is false. With 2 humans, 1 AI
            // and 4 seats it is active (3 < 4); with 3 humans it is not (4 < 4 fails).
            if (myRoomInfo.PlayerCount + aiCount < maxCount
                 && isGameRunning == false
                 && (isGameRunning || !isGameFinished || (isGameStarted && isGameRunning || !isGameRunning)))
            {
                if (GUI.Button(DesiredRect, string.Empty, boxStyle))
                {
                    // The callback runs during the OnGUI call in which GUI.Button reports the
                    // click.
                    myAction(myRoomInfo);
                }
            }
            else
            {
                // GUI.enabled is set back to true right away so that the labels and any later
                // controls are not drawn disabled.
                GUI.enabled = false;
                GUI.Box(DesiredRect, string.Empty, boxStyle);
                GUI.enabled = true;
            }

            // The room name starts 15% into the slot and takes almost half its width. The left 15%
            // is left for the status text, and the right half holds the map name on top and the
            // player count below.
            GUI.Label(new Rect(DesiredRect.x + DesiredRect.width * 0.15f, DesiredRect.y, DesiredRect.width / 2f - 5, DesiredRect.height),
                myRoomInfo.GetProperty<string>(ERoomProperties.readableName),
                roomNameStyle);

            string mapName = myRoomInfo.GetProperty<string>(ERoomProperties.mapName);

            GUI.Label(new Rect(DesiredRect.x + DesiredRect.width / 2f + 5, DesiredRect.y + 5, DesiredRect.width / 2f - 20, DesiredRect.height / 2f),
                mapName,
                roomInfoStyle);

            // The shown count includes AI players, for example "3/4 players" for 2 humans and 1
            // AI.
            GUI.Label(new Rect(DesiredRect.x + DesiredRect.width / 2f + 5, DesiredRect.y + DesiredRect.height / 2f - 5, DesiredRect.width / 2f - 20, DesiredRect.height / 2f),
                string.Format("{0}/{1} players", humanCount + aiCount, maxCount),
                roomInfoStyle);

            // The shared style's alignment is changed only for the status label and restored
            // afterwards. Without the restore, every lobby box drawn later would show map and
            // count left-aligned.
            TextAnchor t = roomInfoStyle.alignment;
            roomInfoStyle.alignment = TextAnchor.UpperLeft;

            // Status precedence is finished, then started ("running"), then running ("loading"),
            // otherwise "setup"; a room with both started and running set shows "running".
            string isrunning = Loc.get("setup");
            if (myRoomInfo.GetProperty<bool>(ERoomProperties.isGameFinished))
                isrunning = Loc.get("finished");
            else if (myRoomInfo.GetProperty<bool>(ERoomProperties.isGameStarted))
                isrunning = Loc.get("running");
            else if (myRoomInfo.GetProperty<bool>(ERoomProperties.isGameRunning))
                isrunning = Loc.get("loading");


            GUI.Label(new Rect(DesiredRect.x + 15, DesiredRect.y + 5, DesiredRect.width * 0.15f, DesiredRect.height / 2f),
                isrunning,
                roomInfoStyle);
            roomInfoStyle.alignment = t;
        }
        else
        {
            GUI.enabled = false;
            GUI.Box(DesiredRect, string.Empty, boxStyle);
            GUI.Label(DesiredRect, Loc.get("empty"), roomNameStyle);
            GUI.enabled = true;
        }
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, string.Empty, boxWhiteCoverStyle);
    }
}

/// <summary>
/// Label that types its text out one character at a time, with a blinking underscore caret. It can
/// loop and can show a cover.
/// </summary>
class MainMenuProfileLabel : UIControl
{
    /// <summary>
    /// numChars is the index in myText of the next character to append, and cachedText holds what
    /// has been typed so far.
    /// </summary>
    private int numChars;
    private float timeNextChar;
    private bool caretVisible;
    private string cachedText;
    private Color color;
    private bool loop;
    private bool showCover;
    private float textStartsAtTime;
    private bool isOutlined;
    /// <summary>
    /// These styles are instance fields with no initializer, so the constructor's null checks
    /// always pass and each label looks up its own style.
    /// </summary>
    public GUIStyle labelStyle;
    public GUIStyle labelWhiteCoverStyle;

    public MainMenuProfileLabel(Rect rect, string text, string textStyle, bool outline,
        bool showingCover, Color textColor, bool looped, float delay, float textDelay)
        : base(rect, text, delay)
    {
        if (labelStyle == null)
        {
            labelStyle = UIControl.Skin.GetStyle(textStyle);
        }

        if (labelWhiteCoverStyle == null)
        {
            labelWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Generic White Cover");
        }

        numChars = 0;
        cachedText = string.Empty;
        color = textColor;
        loop = looped;
        showCover = showingCover;

        // textDelay is counted from construction time on Unity's Time.time; the first character is
        // due at that moment.
        textStartsAtTime = textDelay + Time.time;
        timeNextChar = textStartsAtTime;
        isOutlined = outline; 
    }

    /// <summary>
    /// Shorthand constructor: cover shown, white text, no looping and no delays.
    /// </summary>
    public MainMenuProfileLabel(Rect rect, string text, string textStyle, bool outline = true)
        : this(rect, text, textStyle, outline, true, Color.white, false, 0f, 0f)
    {
    }

    protected override void OnGUIContent()
    {
        GUI.depth = 70;
        GUI.color = Color.white;
        // At most one character is added per call. Because the 0.05-second step is added to the
        // old due time rather than to the current time, a label that fell behind keeps appending
        // one character on each call until it catches up.
        if (Time.time > textStartsAtTime && Time.time > timeNextChar)
        {
            cachedText += myText[numChars];
            if (loop)
            {
                // Looping wraps the index, so with a 5-character text index 4 is followed by 0.
                // cachedText keeps growing with repeated copies of the text.
                numChars = (numChars + 1) % myText.Length;               
            }
            else
            {
                // Without looping, the due time is pushed to float.MaxValue once the last
                // character is added. Adding 0.05 to that leaves it effectively unchanged, so
                // typing stops.
                numChars = Mathf.Clamp(numChars + 1, 0, myText.Length);
                if (numChars == myText.Length)
                {
                    timeNextChar = float.MaxValue;
                }
            }
            
            timeNextChar += 0.05f;

            // The check reads the character about to be typed, so the pause comes before a space
            // or newline appears. The length test keeps the finished non-looping case from
            // indexing past the end.
            if (numChars < myText.Length)
            {
                if (myText[numChars] == ' ')
                {
                    // A space waits for the base class's Delay on top of the normal step.
                    timeNextChar += Delay;
                }

                if (myText[numChars] == '\n')
                {
                    // A newline adds half a second. If the typed text is then taller than the
                    // rect, its first line is removed so the text scrolls up; only one line is
                    // removed per newline.
                    timeNextChar += 0.5f;

                    if (labelStyle.CalcSize(new GUIContent(cachedText)).y > DesiredRect.height)
                    {
                        cachedText = cachedText.Substring(cachedText.IndexOf('\n') + 1);
                    }

                }
            }


        }

        // The caret is toggled only during layout events, and only every 15th frame, so the other
        // events in the same frame do not change it. A finished non-looping label hides the caret
        // for good.
        if (Event.current.type == EventType.layout)
        {
            if (Time.frameCount % 15 == 0)
            {
                caretVisible = !caretVisible;
            }

            if (!loop && numChars == myText.Length)
            {
                caretVisible = false;
            }
        }
        
        // Before the start time nothing is drawn as content, though the cover may still be drawn.
        if (Time.time > textStartsAtTime)
        {
            string finalString = cachedText + (caretVisible ? "_" : string.Empty);
            if (isOutlined)
            {
                // Outlined text goes through Utilities.PrintOutlineString in the label's color;
                // plain text tints the label and then resets the color.
                Utilities.PrintOutlineString(DesiredRect, finalString, color, this.labelStyle);
            }
            else
            {
                GUI.color = color;
                GUI.Label(DesiredRect, finalString, this.labelStyle);
                GUI.color = Color.white;
            }

        }
        
    }

    protected override void OnGUICover()
    {
        // The cover box is drawn only when the constructor asked for it.
        if (showCover)
        {            
            GUI.depth = 70;
            GUI.Box(DesiredRect, string.Empty, labelWhiteCoverStyle);            
        }
    }
}

/// <summary>
/// Outlined white label showing either fixed text or text pulled from a delegate.
/// </summary>
class MainMenuLabel : UIControl
{
    /// <summary>
    /// Set only by the delegate constructors; when it is null, the text passed to the base is
    /// shown.
    /// </summary>
    private Func<string> myGetValue;
    public GUIStyle labelStyle;
    public GUIStyle labelWhiteCoverStyle;

    /// <summary>
    /// The delegate constructors give the base an empty text, so the very first draw shows an empty
    /// string.
    /// </summary>
    public MainMenuLabel(Rect rect, float delay, Func<string> getValue)
        : base(rect, string.Empty,delay)
    {
        myGetValue = getValue;

        if (labelStyle == null)
        {
            labelStyle = UIControl.Skin.GetStyle("MainMenu: Label");
        }

        if (labelWhiteCoverStyle == null)
        {
            labelWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Label White Cover");
        }
    }

    /// <summary>
    /// Same as the first constructor, but the label style is looked up by the given name.
    /// </summary>
    public MainMenuLabel(Rect rect, string textStyle, float delay, Func<string> getValue)
        : base(rect, string.Empty, delay)
    {
        myGetValue = getValue;

        if (labelStyle == null)
        {
            labelStyle = UIControl.Skin.GetStyle(textStyle);
        }

        if (labelWhiteCoverStyle == null)
        {
            labelWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Label White Cover");
        }
    }

    public MainMenuLabel(Rect rect, string text, string style, float delay)
        : base(rect, text, delay)
    {
        if (labelStyle == null)
        {
            labelStyle = UIControl.Skin.GetStyle(style);
        }

        if (labelWhiteCoverStyle == null)
        {
            labelWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Label White Cover");
        }
    }

    /// <summary>
    /// Uses the given GUIStyle object directly instead of looking one up by name.
    /// </summary>
    public MainMenuLabel(Rect rect, string text, GUIStyle style, float delay)
        : base(rect, text, delay)
    {
        if (labelStyle == null)
        {
            labelStyle = style;
        }

        if (labelWhiteCoverStyle == null)
        {
            labelWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Label White Cover");
        }
    }

    public MainMenuLabel(Rect rect, string text, float delay)
        : base(rect, text, delay)
    {
        if (labelStyle == null)
        {
            labelStyle = UIControl.Skin.GetStyle("MainMenu: Label");
        }

        if (labelWhiteCoverStyle == null)
        {
            labelWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Label White Cover");
        }
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;
        // The text is drawn before it is refreshed from the delegate, so each frame shows the
        // value fetched during the previous call.
        Utilities.PrintOutlineString(DesiredRect, myText, Color.white, this.labelStyle);
        if (myGetValue != null)
            myText = myGetValue();
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, string.Empty, labelWhiteCoverStyle);
    }
}

/// <summary>
/// Label that hands its drawing to a RichTextControl.
/// </summary>
class MainMenuRichTextLabel : UIControl
{    
    private RichTextControl richText;
    public GUIStyle labelStyle;
    public GUIStyle labelWhiteCoverStyle;

    public MainMenuRichTextLabel(Rect rect, string value, string style, float delay)
        : base(rect, string.Empty, delay)
    {
        this.richText = new RichTextControl();
        if (labelStyle == null)
        {
            labelStyle = UIControl.Skin.GetStyle(style);
        }

        if (labelWhiteCoverStyle == null)
        {
            labelWhiteCoverStyle = UIControl.Skin.GetStyle("MainMenu: Label White Cover");
        }

        // The text is laid out once here, using the style and the width of the constructor's rect.
        // Later changes to DesiredRect do not lay it out again.
        this.richText.SetText(value, this.labelStyle, rect.width);
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;
        // Each frame draws the already-prepared rich text into the current DesiredRect.
        this.richText.OnGUI(this.DesiredRect);
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, string.Empty, labelWhiteCoverStyle);
    }
}
