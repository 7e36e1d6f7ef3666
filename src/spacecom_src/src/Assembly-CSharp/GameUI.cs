/*
 * Drives the game's front-end menus as a state machine: Start initializes logging, settings, sound
 * and profiles, waits until sounds and brandings are ready, then hands control to a chain of state
 * methods. Each state method builds its UIControl layer groups once when StateMachine reports
 * EnterState, and plays a transition sound when ExitState is set. Button callbacks dismiss their
 * layer group and call SwitchState, so control moves from screen to screen through these lambdas.
 * A static instance, set first thing in Start, backs the static Skin, WhitePixel and
 * GetRankTexture accessors used by other classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ExitGames.Client.Photon.LoadBalancing;
using LitJson;
using UnityEngine;

public partial class GameUI : MonoBehaviour
{
    /// <summary>
    /// Created in Start before the single-instance check, so it exists even in a run that is about
    /// to quit.
    /// </summary>
    public GalaxyAtWarClient GameInstance;

    private const int LobbyRoomControlsCount = 7;
    /// <summary>
    /// Assigned at the top of Start; the static accessors below throw NullReferenceException if
    /// used before that.
    /// </summary>
    private static GameUI instance;
    /// <summary>
    /// Keeps the named mutex referenced for the life of the process once this instance has created
    /// and owns it.
    /// </summary>
    private static Mutex _m;

    private Vector2 mapScrollPosition;
    public Texture2D brandingBackground;
    public Texture2D indieDBButton;
    public Texture2D steamGreenLightButton;
    public Texture2D blackPixel;
    public Texture2D whitePixel;
    public Texture2D skullIcon;
    public Texture2D supplyIcon;
    public Texture2D planetIcon;
    public Texture2D fleetIcon;
    public Texture2D defenceIcon;
    public Texture2D leftIcon;
    public Texture2D rightIcon;
    public Texture2D playersColorIcon;

    private string profileNameBeingEntered = string.Empty;
    private string profileToDelete = string.Empty;

    public Texture2D logo;

    public Texture2D planet1;
    public Texture2D planet2;

    private UIViewState viewState;
    private StateMachine stateMachine;

    private int singlePlayerSelection_MapIndex = -1;

    public Texture2D[] ranks;
    public TextAsset mainMenuFluffText;
    public TextAsset mainMenuCreditsText;
    public Texture2D[] creditsBrandings;

    public GUISkin lobbySkin;
	
	/// <summary>
	/// Fixed notice text shown by state_tempDeleteProfile; it is not run through Loc, so it is the
	/// same in every language.
	/// </summary>
	string txt = "As we're launching the SPACECOM Tournament all game profiles will be reset to level the playing field. Good luck in battle and may the best Commander win!";
	
    public GameObject[] starPrefabs;

    


    private bool isMinimized;
	/// <summary>
	/// Debug builds skip the check and always report a single instance. Otherwise OpenExisting
	/// succeeding means another process already owns "SPACECOM", so the result is false; the
	/// exception path creates the mutex with initial ownership, stores it in _m and returns true.
	/// </summary>
	private static bool IsSingleInstance()
	{
	    if(Debug.isDebugBuild)
            return true;
	    try{
			_m = Mutex.OpenExisting("SPACECOM");
			}
		catch{
			_m = new Mutex(true, "SPACECOM");
			return true;
			}
			return false;
	}
    /// <summary>
    /// Indexes ranks directly, so a difficulty index outside the array throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static Texture2D GetRankTexture(int difficlutyIndex)
    {
        return instance.ranks[difficlutyIndex];
    }

    public static GUISkin Skin
    {
        get { return instance.lobbySkin; }
    }

    public static Texture2D WhitePixel
    {
        get { return instance.whitePixel; }
    }

    #region temporary variables

    // main menu
    private MainMenuPlayerBox[] playerBoxControls;

    string selectedMapName;
    string displayedMapName;
    string selectedMapDesc;
    int selectedMapPlayerCount;
    private int selectedMultiplayerMapIndex;

    // singleplayer
    private string roomName = string.Empty;
    private string roomPassword = string.Empty;


    private string singlePlayerSelection_MapName;
    private string singlePlayerSelection_MapDesc;

    // lobby
    private string roomNameToJoin = string.Empty;
    private string roomToJoinReadableName = string.Empty;

    private string[] stringSeparators01 = new string[] { "[nowalinia]" };
    private string[] stringSeparators02 = new string[] { "[odstep]" };

    private string roomNameSearch = string.Empty;
    
    private MainMenuLobbyGameBox[] lobbyRoomControls;

    private float timeToRefresh;
    private DifficultyDescriptor[] difficultyDescriptors;

    private string missionNameToRestart;

    // campaign
    private int timeToStart = 4;
    private string selectedMissionName = string.Empty;
    private MapInfo[] singlePlayerMaps;


    private int selectedSinglePlayerMapIndex;
    public float texPosX;
    public float texPosY;
    private int selectedMissionIndex;


    public Texture2D[] speedArrows;


    private string progressingFromMission;

    #endregion

    /// <summary>
    /// Ensures an active profile exists, creating a placeholder named "---" if none does, then
    /// overwrites its Nick with the service user name. A failure there is logged and the
    /// application asked to quit. Profiles whose IsGameDeletedTor02 is 0 go to the reset notice
    /// screen; all others go straight to the main menu.
    /// </summary>
    private void state_initial()
    {


        try
        {
            if (ProfilesManager.GetActiveProfile() == null)
                ProfilesManager.CreateNewProfile("---");

            ProfilesManager.GetActiveProfile().Nick = SCServiceManager.Interface.UserName();


        }
        catch (Exception e)
        {
            MCDebug.Logger.LogError<SCServiceManagerChannel>("Exception: " + e.Message);
            Application.Quit();

        }


        if (ProfilesManager.GetActiveProfile().IsGameDeletedTor02 == 0)
            stateMachine.SwitchState(state_tempDeleteProfile);
        else
            stateMachine.SwitchState(state_mainMenu);
    }

    private void state_initialLoading()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.InitialLoadingScreen;

            var text = "...";

            // A "..." label placed at (490, 300); layer order -110 sets it apart from the menu
            // layers, and it is removed only when this state exits.
            UIControl.RegisterControl("LOADING", new MainMenuProfileLabel(new Rect(490, 300, 50, 20), text, "MainMenu: Profile Label", true, true, Color.white, false, 0.0f, 0.0f));

            UIControl.SetLayerOrder("LOADING", -110);


        }

        if (stateMachine.ExitState)
            UIControl.DismissLayerGroup("LOADING");
    }


    /// <summary>
    /// Name rule used twice below: a name is accepted only if it has 2 to 19 characters and no
    /// profile of that name exists. For example "A" and any 20-character name are refused, "AB" is
    /// accepted if unused. Both the input's submit callback and the Apply button create the profile
    /// and return to the profile list.
    /// </summary>
    private void state_enterProfileName()
    {
        if (stateMachine.EnterState)
        {
            profileNameBeingEntered = string.Empty;
            profileToDelete = string.Empty;

            viewState = UIViewState.EnteringProfileNameScreen;

            var buttonSize = new Vector2(340f, 50f);
            var xPos = 342f;
            var yPos = 250f;
            var animStart = 0.1f;

            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");


            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(xPos, yPos, buttonSize.x, 30), animStart, () => Loc.get("enter_your_name")));

            yPos += 40;
            animStart += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuProfileNameInput(new Rect(xPos, yPos, buttonSize.x, 30), string.Empty, animStart, (text) => { profileNameBeingEntered = text; }, () =>
            {
                // Early return keeps the screen open on an invalid name instead of creating a
                // profile.
                if (profileNameBeingEntered.Length < 2 || profileNameBeingEntered.Length >= 20 || ProfilesManager.HasProfile(profileNameBeingEntered)) return;
                ProfilesManager.CreateNewProfile(profileNameBeingEntered);

                UIControl.DismissLayerGroup("MENU");

                stateMachine.SwitchState(state_profilesScreen);
            }));


            yPos += 35;
            animStart += 0.1f;


            // Back and Apply share one 340-wide row: each is 165 wide, Back at x 342 and Apply at
            // 342 + 170 + 5 = 517, leaving a 10-pixel gap.
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x / 2 - 5, buttonSize.y), Loc.get("back"), animStart, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_profilesScreen);
            }));

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos + (buttonSize.x / 2) + 5, yPos, buttonSize.x / 2 - 5, buttonSize.y), Loc.get("apply"), animStart,
                () => profileNameBeingEntered.Length > 1 && profileNameBeingEntered.Length < 20 && !ProfilesManager.HasProfile(profileNameBeingEntered),
                () =>
                {
                    ProfilesManager.CreateNewProfile(profileNameBeingEntered);

                    UIControl.DismissLayerGroup("MENU");

                    stateMachine.SwitchState(state_profilesScreen);
                }));
        }

        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }

    /// <summary>
    /// Confirmation screen for resetting profiles. Back returns to options; Apply resets them and
    /// goes to the statistics screen.
    /// </summary>
    private void state_resetProfiles()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.DeleteProfileScreen;

            var buttonSize = new Vector2(340f, 50f);
            var xPos = 342f;
            var yPos = 200f;
            var animStart = 0.1f;

            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");


            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(xPos, yPos, buttonSize.x, 50), animStart, () => Loc.get("reset_profile")));

            yPos += 55;
            animStart += 0.1f;


            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x / 2 - 5, buttonSize.y), Loc.get("back"), animStart, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_optionsScreen);
            }));

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos + (buttonSize.x / 2) + 5, yPos, buttonSize.x / 2 - 5, buttonSize.y), Loc.get("apply"), animStart,
                () =>
                {
					ProfilesManager.ResetProfiles();

                    UIControl.DismissLayerGroup("MENU");
                    // PROFILE_INFO holds the stats text built by generateProfileText from the old
                    // profile data, so it is dismissed along with the menu.
                    UIControl.DismissLayerGroup("PROFILE_INFO");

                    
                    stateMachine.SwitchState(state_stats);
                }));
        }

        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }
	
	/// <summary>
	/// Notice screen reached from state_initial while the active profile's IsGameDeletedTor02 is 0.
	/// The label sits at y 320 and the lone OK button at (427, 455), below it. OK has no
	/// alternative: it resets profiles, marks the profile that is active after the reset through
	/// UpdateIsGameDeleted, then opens the main menu.
	/// </summary>
	private void state_tempDeleteProfile()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.TempDeleteProfile;

            var buttonSize = new Vector2(340f, 50f);
            var xPos = 342f;
            var yPos = 200f;
            var animStart = 0.1f;

            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");


            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(xPos, yPos+120, buttonSize.x, 50), animStart, () => txt));

            yPos += 55;
            animStart += 0.1f;


            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos+85, yPos+200, buttonSize.x / 2 - 5, buttonSize.y), "OK", animStart, () =>
            {
				ProfilesManager.ResetProfiles();
				
				UIControl.DismissLayerGroup("MENU");
				
				ProfilesManager.GetActiveProfile().UpdateIsGameDeleted();
				
				
				stateMachine.SwitchState(state_mainMenu);
            }));

            
        }

        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }
    /// <summary>
    /// Shows profileToDelete inside the localized prompt. Apply deletes that profile and Back
    /// leaves it untouched; both return to the profile list.
    /// </summary>
    private void state_deleteProfile()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.DeleteProfileScreen;

            var buttonSize = new Vector2(340f, 50f);
            var xPos = 342f;
            var yPos = 200f;
            var animStart = 0.1f;

            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");


            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(xPos, yPos, buttonSize.x, 50), animStart, () => string.Format(Loc.get("entry__will_be_erased"), profileToDelete)));

            yPos += 55;
            animStart += 0.1f;


            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x / 2 - 5, buttonSize.y), Loc.get("back"), animStart, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_profilesScreen);
            }));

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos + (buttonSize.x / 2) + 5, yPos, buttonSize.x / 2 - 5, buttonSize.y), Loc.get("apply"), animStart,
                () =>
                {
                    ProfilesManager.DeleteProfile(profileToDelete);

                    UIControl.DismissLayerGroup("MENU");

                    stateMachine.SwitchState(state_profilesScreen);
                }));
        }

        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }


    /// <summary>
    /// Replaces any earlier description, then registers one floating label whose rect is recomputed
    /// from the current screen size, 200 by 20 pixels anchored bottom-right; on a 1920x1080 screen
    /// it sits at (1720, 1020). It reads the static Skin, so instance must already be set.
    /// </summary>
    public static void TraceMusicDescription(string txt)
    {
        UIControl.DismissLayerGroup("MUSIC_DESCRIPTION");
        UIControl.SetLayerOrder("MUSIC_DESCRIPTION", -1);
        UIControl.RegisterSingleControl("MUSIC_DESCRIPTION", new FloatingMusicDescription(0, () => new Rect(Screen.width - 200, Screen.height - 60, 200, 20), (r) => { GUI.Label(r, txt, Skin.GetStyle("MainMenu: Version Label")); }));
    }

    /// <summary>
    /// Coroutine run by Unity at startup; the order matters. instance is set first so static
    /// accessors work, the object survives scene loads, and the fade depth is raised to 100 during
    /// loading and dropped to -100 only after the fade-in. A second running copy quits via yield
    /// break before any state machine or manager is created.
    /// </summary>
    IEnumerator Start()
    {

        instance = this;

        Application.runInBackground = true;


        CustomTypes.Register();


        UIControl.SetSkin(lobbySkin);

        DontDestroyOnLoad(gameObject);

		MCDebug.Manager.Start();

        MCDebug.Logger.LogFileRaw("SPACECOM version " + Version.valueShort + " started at " + DateTime.Now.ToString());

        MCDebug.Logger.LogFileRaw("------------------------------------------------------------");
        MCDebug.Logger.LogFileRaw(string.Format("Operating system: {0}", SystemInfo.operatingSystem));
        MCDebug.Logger.LogFileRaw(string.Format("Processor: {0} ({1})", SystemInfo.processorType, SystemInfo.processorCount));
        MCDebug.Logger.LogFileRaw(string.Format("System memory: {0} MiB", SystemInfo.systemMemorySize));
        MCDebug.Logger.LogFileRaw(string.Format("Graphics Device: {0} {1} MiB ShaderLevel:{2}", SystemInfo.graphicsDeviceName, SystemInfo.graphicsMemorySize, SystemInfo.graphicsShaderLevel));
        MCDebug.Logger.LogFileRaw("------------------------------------------------------------");

        FadeController.SetDepth(100);

        GalaxyAtWarDebug.RegisterElements();
		
		GameInstance = new GalaxyAtWarClient();

		Spawn3dStarFluff();
		
        if (!IsSingleInstance())        
        {
			Application.Quit();
            yield break;
        }

        stateMachine = new StateMachine(state_initialLoading);
		
        ProfilesManager.Initialize();
        SettingsManager.Initialize();

        // Handlers are subscribed first; the direct calls that follow then apply the saved volume
        // and resolution values once at startup.
        SettingsManager.MusicVolumeChanged += SoundsManager.SetMusicVolume;
        SettingsManager.SoundVolumeChanged += SoundsManager.SetSoundVolume;

        SettingsManager.ResolutionChanged += ResolutionController.SetResolution;
        SettingsManager.FullscreenChanged += ResolutionController.SetFullscreen;



        SoundsManager.SetSoundVolume(SettingsManager.GetSettings().soundVolume);
        SoundsManager.SetMusicVolume(SettingsManager.GetSettings().musicVolume);
        ResolutionController.SetResolution(SettingsManager.GetSettings().resolutionWidth, SettingsManager.GetSettings().resolutionHeight, SettingsManager.GetSettings().isFullscreen);


        // Polls once a second until both sounds and brandings report ready; the loading label
        // stays up meanwhile.
        while (!SoundsManager.IsLoaded || !Brandings.IsReady)
            yield return new WaitForSeconds(1f);

        stateMachine.SwitchState(state_initial);
        
        FadeController.FadeFromBlack(() => FadeController.SetDepth(-100));
    }



    /// <summary>
    /// Spawns the 3d star fluff.
    /// </summary>
    private void Spawn3dStarFluff()
    {
        // Picks a prefab index with UnityEngine.Random.Range, whose integer overload excludes the
        // upper bound.
        var go = Instantiate(starPrefabs[UnityEngine.Random.Range(0, starPrefabs.Length - 1)]) as GameObject;

        // Clearing targetTexture and setting a full-screen viewport makes the prefab's camera
        // render straight to the screen.
        go.GetComponentInChildren<Camera>().targetTexture = null;
        go.GetComponentInChildren<Camera>().rect = new Rect(0, 0, 1, 1);
    }

    /// <summary>
    /// Called by engine when level is loaded
    /// </summary>
    /// <param name="levelId">Level built in index</param>
    void OnLevelWasLoaded(int levelId)
    {
        Debug.Log(string.Format("Level {0} was loaded.", Application.loadedLevelName));

        if (string.Compare(Application.loadedLevelName, "Empty", true) == 0)
        { 
			Spawn3dStarFluff();
			
			FadeController.FadeFromBlack(null);
        }
    }

    /// <summary>
    /// Only tracks focus: losing focus sets isMinimized to true, regaining it sets it back to
    /// false.
    /// </summary>
    void OnApplicationFocus(bool focus)
    {
        isMinimized = !focus;
    }




    /// <summary>
    /// Builds the welcome block from localized labels and the active profile's multiplayer counts;
    /// rating uses the format 0.00, so 1234.5 shows as "1234.50".
    /// </summary>
    private string generateProfileText()
    {

        var stats = string.Format(Loc.get("welcome_commander")+" {0}  \n\n "+Loc.get("sessions")+": {1}\n "+Loc.get("victories")+": {2}\n "+Loc.get("defeats")+": {3}\n "+Loc.get("rating")+": {4:0.00}\n====================================",
        ProfilesManager.GetActiveProfile().Nick,
        ProfilesManager.GetActiveProfile().MultiplayerGamesStarted,
        ProfilesManager.GetActiveProfile().MultiplayerGamesWon, 
        ProfilesManager.GetActiveProfile().MultiplayerGamesLost,
        ProfilesManager.GetActiveProfile().MultiplayerRating);

        return stats;
    }

    private string generateFluffText()
    {        
        return mainMenuFluffText.text;
    }

    /// <summary>
    /// Clears the client's running, finished and started flags and the battle fleet groups so a
    /// finished game does not leak into the next one. Header items are single controls; the menu
    /// buttons go in the "MENU" group.
    /// </summary>
    private void state_mainMenu()
    {
        if (stateMachine.EnterState)
        {
            GalaxyAtWarClient.IsGameRunning = false;
            GalaxyAtWarClient.IsGameFinished = false;
            GalaxyAtWarClient.IsGameStarted = false;

            CollectorAchievements.battleFleetGroups.Clear();

            viewState = UIViewState.MainMenuScreen;

            var buttonSize = new Vector2(340f, 50f);
            var xPos = 342f;
            var yPos = 200f;
            var animStart = 0.1f;

            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");

            UIControl.RegisterSingleControl("PROFILE_INFO", new MainMenuProfileLabel(new Rect(20, 20,512,200), generateProfileText(), "MainMenu: Profile Label", true, true, Color.white, false, animStart, 1.5f));

            UIControl.SetLayerOrder("FLUFF", -1);
            UIControl.RegisterSingleControl("FLUFF", new MainMenuProfileLabel(new Rect(20, 220, 512, 512), generateFluffText(), "MainMenu: Profile Label", false, false, new Color(149f / 255, 223f / 255, 1f, 0.5f), true, animStart, 7.0f));

            var healthMarkTransform = new Rect(1024 - logo.width - 20, 20,
            logo.width, logo.height);

            UIControl.RegisterSingleControl("LOGO", new MainMenuLogo(healthMarkTransform, animStart, logo, planet1, planet2));

            UIControl.RegisterSingleControl("LOGO.SEPARATOR", new MainMenuTexture(
          new Rect(1024 - logo.width - 20, 20 + logo.height + 5,
          logo.width, 1), whitePixel, 0.5f));

            UIControl.RegisterSingleControl("LOGO.SUBTITLE", new MainMenuProfileLabel(
    new Rect(1024 - logo.width - 33, 20 + logo.height + 10,
    logo.width, 30), Loc.get("tactical_space_command"), "MainMenu: Subtitle Label", false, true, Color.white, false, animStart, 0.75f));

            animStart += 0.1f;

            // Menu entries step down 55 pixels from y 200, so the exit button lands at 640.
            // animStart rises by 0.1 per entry from 0.2, reaching about 1.0 for exit, which
            // staggers their appearance.
            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(xPos, yPos, buttonSize.x, buttonSize.y), animStart, () => Loc.get("main_menu")));

            yPos += 55;
            animStart += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x, buttonSize.y), Loc.get("missions"), animStart, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                
                stateMachine.SwitchState(state_campaign);
            }));

            yPos += 55;
            animStart += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x, buttonSize.y), Loc.get("multiplayer"), animStart, () =>
            {
                // Unlike most buttons, the switch waits until the MENU layer has been dismissed,
                // through DismissSingleLayerAndPerformAction; Profiles below does the same.
                UIControl.DismissSingleLayerAndPerformAction("MENU", () => stateMachine.SwitchState(state_connectingToMasterServer));
                
            }));

            yPos += 55;
            animStart += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x, buttonSize.y), Loc.get("skirmish"), animStart, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_singlePlayer);
            }));

            yPos += 55;
            animStart += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x, buttonSize.y), Loc.get("options"), animStart, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_optionsScreen);
            }));


            yPos += 55;
            animStart += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x, buttonSize.y), Loc.get("statistics"), animStart, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_stats);
            }));

            yPos += 55;
            animStart += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x, buttonSize.y), Loc.get("profiles"), animStart, () => UIControl.DismissSingleLayerAndPerformAction("MENU", () => stateMachine.SwitchState(state_profilesScreen))));


            yPos += 55;
            animStart += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x, buttonSize.y), Loc.get("credits"), animStart, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                // The fluff text is dismissed here as well, so it is gone from the credits screen.
                UIControl.DismissLayerGroup("FLUFF");
                stateMachine.SwitchState(state_credits);
            }));

            yPos += 55;
            animStart += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xPos, yPos, buttonSize.x, buttonSize.y), Loc.get("exit"), animStart, () =>
            {
                Application.Quit();
            }));

            // Starts menu music about 0.25 after the last button's animation start, near 1.25 with
            // the values above.
            SoundsManager.TriggerMusicEvent("Menu", animStart + 0.25f, false);
        }

        if (stateMachine.ExitState)
        {

            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }

}
