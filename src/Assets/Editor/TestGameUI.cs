/*
 * Draws a fixed-layout player statistics panel with Unity's immediate-mode GUI, using styles that
 * it looks up by name in the assigned skin. OnGUI recomputes every rectangle from the current
 * screen size on each call. It splits a centred 900 by 600 panel into left and right halves, then
 * places labels row by row by multiplying a row counter by a 20 pixel line height. Every text and
 * number OnGUI shows is a literal, and no state is kept between calls. A separate method registers
 * a centred floating text element with an outside control registry.
 */
using UnityEngine;

public class TestGameUI : MonoBehaviour
{
    /// <summary>
    /// Skin that every GetStyle call in this class reads, so it has to be assigned before OnGUI or
    /// Test runs.
    /// </summary>
    public GUISkin Skin;
    void Start()
    {
 
    }
    /// <summary>
    /// Starts from an empty string and appends one fixed fragment, so it returns the same
    /// three-dash text on every call and reads no state.
    /// </summary>
    public static string FriendLeaderboardDataTest()
    {
        string result = string.Empty;

        result += "---";

        return result;
    }
    /// <summary>
    /// Unity can call this several times per frame, once per GUI event, so every style lookup and
    /// rectangle below is rebuilt on each call and nothing is cached.
    /// </summary>
    void OnGUI()
    {
        
        GUIStyle arrowRightStyle = Skin.GetStyle("MainMenu: Stats Button Arrow Rightmost");
        GUIStyle arrowLeftStyle = Skin.GetStyle("MainMenu: Stats Button Arrow Leftmost");
        GUIStyle scrolArrowRight = Skin.GetStyle("MainMenu: Stats Button Arrow Right");
        GUIStyle scrolArrowLeft = Skin.GetStyle("MainMenu: Stats Button Arrow Left");
        GUIStyle buttonStyle = Skin.GetStyle("MainMenu: Button");

        GUIStyle boxStyle = Skin.GetStyle("MainMenu: Box");
        GUIStyle headerBigStyle = Skin.GetStyle("MainMenu: Stats Header Big");
        GUIStyle headerStyle = Skin.GetStyle("MainMenu: Stats Header");
        GUIStyle labelStyle = Skin.GetStyle("MainMenu: Stats Label");
        GUIStyle labelStyleGray = Skin.GetStyle("MainMenu: Stats Label Gray");

        // Panel size is fixed in pixels and does not scale with resolution. On a screen smaller
        // than 900 by 600 the computed origin goes negative and the panel is clipped.
        Vector2 mainPanelSize = new Vector2(900f, 600f);
        Vector2 paddingSize = new Vector2(10f, 10f);

        // Centres the panel. For example, on 1920 by 1080 this gives x = 960 - 450 = 510 and y =
        // 540 - 300 = 240.
        Rect mainPanelRectSource = new Rect(Screen.width / 2f - mainPanelSize.x / 2f, Screen.height / 2f - mainPanelSize.y / 2f, mainPanelSize.x, mainPanelSize.y);

        // Left half inset by padding on all sides. On 1920 by 1080 this is x 520, y 250, width 450
        // - 20 = 430 and height 580, so it ends at x 950.
        Rect mainPanelRectLeft = new Rect(mainPanelRectSource.x + paddingSize.x, mainPanelRectSource.y + paddingSize.y, mainPanelSize.x / 2f - paddingSize.x * 2f, mainPanelSize.y - paddingSize.y * 2f);
        // Right half starts at the screen centre plus padding, so on 1920 by 1080 it spans x 970
        // to 1400 and mirrors the left half. Screen.width / 2 is integer division, so on an odd
        // screen size this rounds down half a pixel compared with the float centring above.
        Rect mainPanelRectRight = new Rect(Screen.width / 2 + paddingSize.x, Screen.height / 2 - mainPanelSize.y / 2f + paddingSize.y, mainPanelSize.x / 2f - paddingSize.x * 2f, mainPanelSize.y - paddingSize.y * 2f);

        // First of two 20 pixel high half-width columns in the left panel. With a 430 wide panel
        // each is 205 wide, and this one spans x 520 to 725.
        Rect leftMissions = new Rect(mainPanelRectLeft.x, mainPanelRectLeft.y, mainPanelRectLeft.width / 2f - 10f, 20f);
        // The +width and -width terms cancel, leaving x + width/2 + 10. With the example numbers
        // that is 520 + 215 = 735, so this column spans 735 to 940 and leaves a 10 pixel gap on
        // each side of the panel's centre line.
        Rect leftCredits = new Rect(mainPanelRectLeft.x + mainPanelRectLeft.width - mainPanelRectLeft.width + mainPanelRectLeft.width / 2f + 10f, mainPanelRectLeft.y, mainPanelRectLeft.width / 2f - 10f, 20f);

        // Full-width row at the top of the right panel. Its x, y and centre anchor the right-side
        // labels and the arrow buttons.
        Rect rightHeader = new Rect(mainPanelRectRight.x, mainPanelRectRight.y, mainPanelRectRight.width, 20f);

        // Leaderboard columns are laid out left to right, each starting where the previous one
        // ends. Their width fractions 0.1, 0.5, 0.2 and 0.2 add up to the whole panel, so on a 430
        // wide panel the columns are 43, 215, 86 and 86 wide and the last one ends at x 1400.
        Rect rightPos = new Rect(mainPanelRectRight.x, mainPanelRectRight.y, mainPanelRectRight.width * 0.1f, rightHeader.height);
        Rect rightName = new Rect(rightPos.x + rightPos.width, mainPanelRectRight.y, mainPanelRectRight.width * 0.5f, rightPos.height);
        Rect rightRank = new Rect(rightName.x + rightName.width, mainPanelRectRight.y, mainPanelRectRight.width * 0.2f, rightPos.height);
        Rect rightScore = new Rect(rightRank.x + rightRank.width, mainPanelRectRight.y, mainPanelRectRight.width * 0.2f, rightPos.height);


        // Scratch variables reused by every label below: header holds the text, gs the style, and
        // titleSize the measured size, which is used both as the label's size and to right-align
        // it.
        string header = string.Empty;
        Vector2 titleSize = Vector2.zero;
        Vector2 textSize = Vector2.zero;

        GUIStyle gs;

        // Each row is 20 pixels tall, matching the box heights above. A label's y is its column's
        // top plus lineHeight times lineCounter, so a counter of 2.5 puts the label 50 pixels
        // below the panel top.
        float lineHeight = 20f;
        float lineCounter = 0f;

        // table #2
        Rect rightPosGray = rightPos;
        // Each copied column moves down by a different amount: 2, 3, 4 and 5 rows, that is 40, 60,
        // 80 and 100 pixels. Only x and width stay the same as the columns above.
        rightPosGray.y += lineHeight * 2f;
        Rect rightPosNameGray = rightName;
        rightPosNameGray.y += lineHeight * 3f;
        Rect rightPosRankGray = rightRank;
        rightPosRankGray.y += lineHeight * 4f;
        Rect rightPosScoreGray = rightScore;
        rightPosScoreGray.y += lineHeight * 5f;

        // The boxes are drawn before the labels because immediate-mode GUI paints in call order.
        // Drawing them later would cover the text.
        GUI.Box(mainPanelRectSource, string.Empty, boxStyle);

        GUI.Box(mainPanelRectLeft, string.Empty, boxStyle);
        GUI.Box(mainPanelRectRight, string.Empty, boxStyle);

        GUI.Box(leftMissions, string.Empty, boxStyle);
        GUI.Box(leftCredits, string.Empty, boxStyle);

        GUI.Box(rightPos, string.Empty, boxStyle);
        GUI.Box(rightName, string.Empty, boxStyle);
        GUI.Box(rightRank, string.Empty, boxStyle);
        GUI.Box(rightScore, string.Empty, boxStyle);

        GUI.Box(rightPosGray, string.Empty, boxStyle);
        GUI.Box(rightPosNameGray, string.Empty, boxStyle);
        GUI.Box(rightPosRankGray, string.Empty, boxStyle);
        GUI.Box(rightPosScoreGray, string.Empty, boxStyle);

        header = "Profile lanvelin";
        gs = headerBigStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        // The title is centred horizontally by its measured width and sits 5 pixels below the
        // panel's top edge, at y 245 on a 1080 high screen.
        Vector2 offset = new Vector2(-titleSize.x / 2f, -(mainPanelSize.y / 2f)+5);
        GUI.Label(new Rect(Screen.width / 2 + offset.x, Screen.height / 2 + offset.y, titleSize.x, titleSize.y), header, gs);

        // The button is 150 wide, centred on the panel, and its bottom sits 20 pixels above the
        // panel's lower edge. On 1920 by 1080 that puts it at x 885 and y 780, 40 high. The click
        // result returned by GUI.Button is not read.
        GUI.Button(new Rect(mainPanelRectSource.x + mainPanelRectSource.width / 2 - 75f, Screen.height / 2 + mainPanelSize.y / 2 - paddingSize.y - 40f - 10f, 150f, 40f), "BACK", buttonStyle);

        // Row 2.5 gives the header line for both halves, 50 pixels below the panel tops.
        lineCounter = 2.5f;

        header = "MISSIONS";
        gs = headerStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "PROGRESS 4/13";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        // Right-aligned to the far right edge of the left panel by subtracting the measured width
        // from the column's right edge. It borrows rightHeader.y, which equals the left panel's
        // top unless the screen height is odd.
        GUI.Label(new Rect(leftCredits.x + leftCredits.width - titleSize.x, rightHeader.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "Lieutenant Commander";
        gs = headerStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(rightHeader.x, rightHeader.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "RANK 7";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        // Same right-align pattern against the right panel's edge, so this text ends at x 1400 in
        // the example.
        GUI.Label(new Rect(rightHeader.x + rightHeader.width - titleSize.x, rightHeader.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter = 6f;

        header = "Reach RANK 10 to compete in global leaderboard.";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(rightHeader.x, rightHeader.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter = 8f;

        header = "FRIEND LEADEBOARDS";
        gs = headerStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(rightHeader.x, rightHeader.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        // Leaderboard rows start at row 9.5, 190 pixels below the top of the right panel. Each
        // text starts at the left edge of its own column.
        lineCounter = 9.5f;

        header = "01";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(rightPos.x, rightPos.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "PLAYER NAME";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(rightName.x, rightName.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "RANK -";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(rightRank.x, rightRank.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "13202";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(rightScore.x, rightScore.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        // Unlike the other rows, the arrow buttons use lineHeight * lineCounter as an absolute
        // screen y (300) without adding a panel top. Their position therefore does not follow the
        // panel when the screen height changes.
        lineCounter = 15f;

        // The four 44 pixel buttons are placed at -100, -50, +50 and +100 from the right header's
        // centre. With a centre of 1185 they start at 1085, 1135, 1235 and 1285, which leaves a 56
        // pixel gap in the middle. Their click results are not read.
        GUI.Button(new Rect(rightHeader.center.x - 100f, lineHeight * lineCounter, 44f, 44f), "", arrowLeftStyle);
        GUI.Button(new Rect(rightHeader.center.x - 50f, lineHeight * lineCounter, 44f, 44f), "", scrolArrowLeft);
        GUI.Button(new Rect(rightHeader.center.x + 50f, lineHeight * lineCounter, 44f, 44f), "", scrolArrowRight);
        GUI.Button(new Rect(rightHeader.center.x + 100f, lineHeight * lineCounter, 44f, 44f), "", arrowRightStyle);


        // The counter is reset here because the left panel's rows are laid out independently of
        // the right panel's.
        lineCounter = 6.5f;

        header = "GENERAL STATISTICS";
        gs = headerStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        // From here each stat row moves the counter by 1, with a skip of 2 before each new section
        // heading. EFFICIENCY sits at row 8, UNITS at 14, TERRITORY CONTROL at 21 and the last row
        // at 24, which is 480 pixels below the panel top and still inside its 580 pixel height.
        lineCounter = 8f;

        header = "EFFICIENCY";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;


        // Each stat row follows the same four-label pattern. A gray caption is drawn at a column's
        // left edge and a value is right-aligned to that same column's right edge. The left column
        // and the credits column share the row when both are filled.
        header = "Damage dealt";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);
        
        header = "31245";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "Victories";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);
     
        header = "1042";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x + leftCredits.width - titleSize.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;


        header = "Damage received";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "3213";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "Losses";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "421";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x + leftCredits.width - titleSize.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;

        // Rows from here down to the next section fill only the left column. The credits column is
        // left empty for them.
        header = "Resources delivered";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "4124";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;

        header = "Resources lost";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "521";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        // Adding 2 leaves one blank row before the UNITS heading.
        lineCounter += 2f;

        header = "UNITS";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;

        header = "Fleet produced";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "31245";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "Stations produced";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "1042";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x + leftCredits.width - titleSize.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;

        header = "Fleet destroyed";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "3213";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "Stations lost";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "421";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x + leftCredits.width - titleSize.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;

        header = "Fleets lost";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "31245";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "Shields produced";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "1042";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x + leftCredits.width - titleSize.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;

        header = "Armies destroyed";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "3213";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "Shields lost";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "421";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftCredits.x + leftCredits.width - titleSize.x, leftCredits.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;

        header = "Armies lost";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "521";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        // Adding 2 again leaves one blank row, which puts the TERRITORY CONTROL heading at row 21.
        lineCounter += 2f;

        header = "TERRITORY CONTROL";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;

        header = "Systemd captured";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "31245";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;

        header = "Systems destroyed";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "3213";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        lineCounter += 1f;

        header = "Systems lost";
        gs = labelStyleGray;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        header = "4124";
        gs = labelStyle;
        titleSize = gs.CalcSize(new GUIContent(header));
        GUI.Label(new Rect(leftMissions.x + leftMissions.width - titleSize.x, leftMissions.y + lineHeight * lineCounter, titleSize.x, titleSize.y), header, gs);

        return;
    }


    /// <summary>
    /// Builds a floating element and registers it under the key "MENU". The styles, line height and
    /// text are captured by the lambdas, so they are read whenever the registry calls the lambdas,
    /// not when this method runs.
    /// </summary>
    void Test()
    {
        // This height of 15 is separate from OnGUI's 20 pixel line height and only sets the height
        // of the rectangle returned below.
        float lineHeight = 15f;

        GUIStyle creditsHeaderStyle = Skin.GetStyle("MainMenu: Credits Header");
        GUIStyle statsHeaderStyle = Skin.GetStyle("MainMenu: Stats Header");

        float delay = 0.1f;
        string txt2 = "HEADER JID SFJISO FJDSIO JFIODS JFIO <color=#ff0000ff>green</color> DSJIOFD JSIO FJI43O 5J3IO 5J43IO 5J43IO 5J4I3O ";

        // FloatingHud receives the 0.1 delay, a function that produces the element's rectangle,
        // and a callback that draws the text into that rectangle.
        UIControl.RegisterControl("MENU", new FloatingHud(delay, () =>
        {
            // The width is measured with the credits header style each time the function runs, so
            // the rectangle follows screen resizes.
            float textWidth = creditsHeaderStyle.CalcSize(new GUIContent(txt2)).x;
            // Horizontally centred on the measured width, with its top at the vertical middle of
            // the screen.
            return new Rect(Screen.width / 2 - textWidth / 2, Screen.height / 2, textWidth, lineHeight);
        }, r =>
        {
            // The drawing uses the stats header style and gray colour, which differs from the
            // style used to measure the width above.
            Utilities.PrintOutlineString(r, txt2, Color.gray, statsHeaderStyle);
        }));
    }
}
