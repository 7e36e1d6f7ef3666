/*
 * Runs the game's networking on a Photon load-balancing client and stands in for it offline, with
 * one static Instance that the static properties and exported methods read. The constructor
 * registers each public static method marked NetExport under a 64-bit id. SendMultiMessage and
 * BroadcastMultiMessage pack that id, a readiness filter and typed arguments into a Hashtable
 * raised as event 30. OnEvent unpacks the table and invokes the method by reflection, queuing it
 * instead when the filter is above the local readiness. Game flags live in room properties online
 * and in private fields offline, and the master client builds actors, tallies speed votes and
 * feeds state to late spectators from Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.LoadBalancing;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Player = ExitGames.Client.Photon.LoadBalancing.Player;
using Random = UnityEngine.Random;

/// <summary>
/// Overrides of the Photon callbacks below take over join, leave and the custom message event;
/// other events and responses still reach the base client first or only.
/// </summary>
public class GalaxyAtWarClient : LoadBalancingClient {
    /// <summary>
    /// Total seats shared by players and spectators; GameMaxSpectatorsCount gets whatever the map's
    /// player count leaves over.
    /// </summary>
    public const int MaxRoomPlayers = 6;

    /// <summary>
    /// Assigned as the constructor's last step, so static members read before a client exists meet
    /// a null Instance.
    /// </summary>
    public static GalaxyAtWarClient Instance;

    public float TimeScale = 1f;

    #region Fields

    /// <summary>
    /// Filled only by MultiCreateActors through Dictionary.Add, which throws on an id already
    /// present, so Cleanup has to empty it before another actor list arrives.
    /// </summary>
    private readonly Dictionary<ActorId, GalaxyAtWarActor> actors;
    /// <summary>
    /// The actor played on this machine; null until MultiCreateActors meets a matching human actor,
    /// and null again after Cleanup.
    /// </summary>
    private GalaxyAtWarActor localHumanActorRef;
    /// <summary>
    /// Chooses, in every static property below, between room custom properties and the private
    /// backing fields; the constructor starts it as Online_MultiPlayer.
    /// </summary>
    private EConnectionMode connectionMode;
    /// <summary>
    /// Backing fields for the offline branch only; online the same flags are read from and written
    /// to the room's custom properties.
    /// </summary>
    private bool isGameRunning;
    private bool isGameStarted;
    private bool isGameFinished;
    private ActorId winnerId;
    /// <summary>
    /// Local copy of the agreed speed, written only by MultiSetNewSpeedIndex and by Cleanup.
    /// </summary>
    private ESpeedIndex gameSpeedIndex;

    /// <summary>
    /// Pairs a method with its arguments; Invoke passes null as the target, so only static methods
    /// can be held.
    /// </summary>
    public class Message {
        public MethodInfo methodInfo;
        public object[] parameters;

        public Message(MethodInfo info, object[] parameters) {
            this.methodInfo = info;
            this.parameters = parameters;
        }

        public void Invoke() {
            methodInfo.Invoke(null, parameters);
        }
    }

    /// <summary>
    /// A call held back in filteredMethodsList because its filter level was above the local
    /// readiness; FlushFilteredMethods replays it later with the same null target.
    /// </summary>
    private class MethodEntry {
        private MethodInfo methodInfo;
        private object[] parameters;

        public MethodEntry(MethodInfo info, object[] parameters)
        {
            this.methodInfo = info;
            this.parameters = parameters;
        }

        public void Invoke() {
            methodInfo.Invoke(null, parameters);
        }
    }

    #endregion

    /// <summary>
    /// Looked up again on every read through MapInformation, so it follows whatever map name is
    /// current.
    /// </summary>
    public static int GameMaxPlayersCount
    {
        get { return MapInformation.numPlayers; }
    }
    
    /// <summary>
    /// For a four-player map this gives 6 - 4 = 2 spectator seats; a six-player map leaves 0.
    /// </summary>
    public static int GameMaxSpectatorsCount
    {
        get { return MaxRoomPlayers - GameMaxPlayersCount; }
    }

    public string ErrorMessageToShow { get; set; }
    public static EConnectionMode ConnectionMode { get { return Instance.connectionMode; } }

    /// <summary>
    /// Online the name comes from the room's mapName property; offline from GalaxyAtWarCore; any
    /// other mode yields null, which MapInformation hands on to MapStorage.
    /// </summary>
    public static string MapName {
        get {
            switch (Instance.connectionMode) {
                case EConnectionMode.Online_MultiPlayer:
                    return Instance.CurrentRoom.CustomProperties[ERoomProperties.mapName.ToString()] as string;
                case EConnectionMode.Offline_SinglePlayer:
                    return GalaxyAtWarCore.mapName;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Two lookups on each access, name to index and index to info, both in the Standard map set.
    /// </summary>
    public static MapInfo MapInformation {
        get
        {
            int mapIndex = MapStorage.GetMapIndex(MapName, MapStorage.EMapType.Standard);
            return MapStorage.GetMapInfo(mapIndex, MapStorage.EMapType.Standard);
        }
    }

    /// <summary>
    /// Offline the local id is returned, so messages addressed to the master reach
    /// SendMultiMessage's local-invoke branch instead of the network.
    /// </summary>
    public static int MasterClientId
    {
        get
        {
            switch (Instance.connectionMode) {
                case EConnectionMode.Online_MultiPlayer:
                    return Instance.CurrentRoom.MasterClientId;
                case EConnectionMode.Offline_SinglePlayer:
                    return LocalPlayerID;
                default:
                    return -1;
            }
        }
    }

    /// <summary>
    /// True only when exactly one player in the room carries the master flag; zero or several give
    /// false.
    /// </summary>
    public static bool MasterClientPresent
    {
        get
        {
            switch (Instance.connectionMode) {
                case EConnectionMode.Online_MultiPlayer:
                    IEnumerable<Player> masterClients = Instance.CurrentRoom.Players.Values.Where(p => p.IsMasterClient);
                    return masterClients.Count() == 1;
                case EConnectionMode.Offline_SinglePlayer:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Builds a new list on each call; offline there is no room, so the list stays empty.
    /// </summary>
    public static List<Player> GetPlayers() {
        List<Player> result = new List<Player>();
        switch (Instance.connectionMode) {
            case EConnectionMode.Online_MultiPlayer:
                result.AddRange(Instance.CurrentRoom.Players.Values);
                break;
            case EConnectionMode.Offline_SinglePlayer:
            default:
                break;
        }
        return result;
    }

    /// <summary>
    /// Fills the type tables and the export registry before anything else, then initializes AI,
    /// object and visualization types, and publishes itself as Instance last.
    /// </summary>
    public GalaxyAtWarClient() {
        actors = new Dictionary<ActorId, GalaxyAtWarActor>();
        winnerId = ActorId.Invalid;

        // Arguments whose exact runtime type is listed here go out unchanged; the check uses
        // GetType, so enum values never match, which is why callers cast enums to int before
        // sending.
        var serializableDatatypes = new HashSet<Type> {
            typeof(string),

            // Primitives and Unity
            typeof(bool), typeof(byte),
            typeof(short), typeof(int), typeof(long),
            typeof(float), typeof(double), typeof(Vector2), typeof(Vector3),
            typeof(Transform), typeof(Quaternion),

            // Other
            typeof(ArrayList),

            // Custom
            typeof(ActorId),

        };

        _serializableDatatypes = serializableDatatypes;

        // Unsigned types map to the signed type of equal width; Convert.ChangeType checks the
        // range, so uint 7 becomes int 7 but a uint above int.MaxValue throws OverflowException.
        var _convertibleSerializableDatatypes = new Dictionary<Type, Type> {
            { typeof(sbyte), typeof(byte) },
            { typeof(ushort), typeof(short) },
            { typeof(uint), typeof(int) },
            { typeof(ulong), typeof(long) },
        };

        this._convertibleSerializableDatatypes = _convertibleSerializableDatatypes;

        // Queue of incoming calls postponed by the readiness filter in OnEvent.
        this.filteredMethodsList = new List<MethodEntry>();

        // Maps a 64-bit message id to the static method it invokes; both send paths and OnEvent
        // resolve ids here and drop unknown ones.
        this._allRMIExports = new Dictionary<ulong, MethodInfo>();

        int totalTypesCount = 0;
        int methodsCount = 0;

        // Only the assembly holding this class is scanned, so exports in other assemblies are
        // never registered.
        Assembly assembly = Assembly.GetAssembly(GetType());

        foreach (Type type in assembly.GetTypes())
        {
            // Instance methods are skipped because every invocation passes null as the target.
            foreach (MethodInfo methodInfo in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                var attributes = methodInfo.GetCustomAttributes(typeof(NetExportAttribute), false);
                if (attributes == null || attributes.Length == 0) { continue; }

                // The key is the hash of the bare method name unless the attribute sets a non-zero
                // Id, so two exported methods of the same name in different types collide unless
                // one of them has an explicit Id.
                ulong eventHash = Utilities.Hash64bit(methodInfo.Name);
                var exportAtt = attributes[0] as NetExportAttribute;
                if (exportAtt.Id != 0) { eventHash = exportAtt.Id; }

                // Dictionary.Add throws ArgumentException on a key already present, so a colliding
                // export stops construction here.
                this._allRMIExports.Add(eventHash, methodInfo);

                MCDebug.Logger.LogInfo<Multiplayer>("Registering method " + methodInfo.Name);
                methodsCount++;
            }

            // Counts every scanned type, whether or not it exports anything, for the summary log
            // below.
            totalTypesCount++;
        }

        MCDebug.Logger.LogInfo<Multiplayer>(String.Format("Photon: checked types: {0}. Registered methods: {1}.", totalTypesCount.ToString(), methodsCount.ToString()));

        AIManager.InitializeAIs();
        GalaxyAtWarObject.InitializeTypes();
        Visualization.InitializeTypes();

        // SetConnectionMode or ConnectToMasterServer change this later.
        connectionMode = EConnectionMode.Online_MultiPlayer;

        Instance = this;
    }

    [HideInInspector]
    public string masterServer;

    #region Cache
    private readonly Dictionary<ulong, MethodInfo> _allRMIExports;

    private readonly HashSet<Type> _serializableDatatypes;

    private readonly Dictionary<Type, Type> _convertibleSerializableDatatypes;

    private readonly List<MethodEntry> filteredMethodsList;
    #endregion

    #region Properties

    /// <summary>
    ///     Returns the number of players in the current room, or 0 when not in a room.
    /// </summary>
    public static int GetNumPlayers() {
        // CurrentRoom is null while not joined to a room, which is the zero case.
        if (Instance.CurrentRoom != null) {
            return Instance.CurrentRoom.PlayerCount;
        }

        return 0;
    }

    /// <summary>
    /// Only logs; the caller keeps running. Offline IsMasterClient is true, so this overload is
    /// silent there just like the one below.
    /// </summary>
    public static void MasterClientAssertion(string text) {
        if (!IsMasterClient) {
            Debug.LogError("[ClientAssert] " + text);
        }
    }

    public static void MasterClientAssertion() {
        // Offline the local player is treated as master, so the check is skipped outright.
        if (ConnectionMode == EConnectionMode.Offline_SinglePlayer) { return; }

        if (!IsMasterClient) {
            Debug.LogError("[ClientAssert] MasterClient function called by a client!");
        }
    }

    /// <summary>
    /// Compared with the player ids stored in actor records and used as the offline MasterClientId.
    /// </summary>
    public static int LocalPlayerID {
        get { return Instance.LocalPlayer.ID; }
    }

    /// <summary>
    /// Online, a missing room, missing property table or missing key all read as false; the stored
    /// value is a bool.
    /// </summary>
    public static bool IsGameRunning {
        get {
            switch (ConnectionMode) {
                case EConnectionMode.Offline_SinglePlayer:
                    return Instance.isGameRunning;
                case EConnectionMode.Online_MultiPlayer:
                    if (Instance.CurrentRoom != null && Instance.CurrentRoom.CustomProperties != null &&
                        Instance.CurrentRoom.CustomProperties.ContainsKey(ERoomProperties.isGameRunning.ToString())) {
                        return (bool) Instance.CurrentRoom.CustomProperties[ERoomProperties.isGameRunning.ToString()];
                    }
                    return false;
                default:
                    return false;
            }
        }
        // Online any client may write this flag; with no room the write is dropped without notice.
        set {
            switch (ConnectionMode) {
                case EConnectionMode.Offline_SinglePlayer:
                    Instance.isGameRunning = value;
                    break;
                case EConnectionMode.Online_MultiPlayer:
                    if (Instance.CurrentRoom != null) {
                        Instance.CurrentRoom.SetCustomProperties(
                            Utilities.PHash(ERoomProperties.isGameRunning.ToString(), value));
                    }
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// OnEvent compares incoming filter levels with this value; the cast relies on CreatePlayer
    /// having built the local player as a GalaxyAtWarPlayer.
    /// </summary>
    public static ReadinessState ReadinessState
    {
        get {
            if (Instance.LocalPlayer == null) { return ReadinessState.None; }

            var galaxyAtWarPlayer = Instance.LocalPlayer as GalaxyAtWarPlayer;
            return galaxyAtWarPlayer.readinessState;
        }
    }

    public static bool IsGameStarted {
        get {
            switch (ConnectionMode) {
                case EConnectionMode.Offline_SinglePlayer:
                    return Instance.isGameStarted;
                case EConnectionMode.Online_MultiPlayer:
                    // Same rule as IsGameRunning: anything missing reads as false.
                    if (Instance.CurrentRoom != null && Instance.CurrentRoom.CustomProperties != null &&
                        Instance.CurrentRoom.CustomProperties.ContainsKey(ERoomProperties.isGameStarted.ToString())) {
                        return (bool) Instance.CurrentRoom.CustomProperties[ERoomProperties.isGameStarted.ToString()];
                    }
                    return false;
                default:
                    return false;
            }
        }
        // Online only the master writes the room property; other clients' writes are ignored, so
        // HandleGameStarted on them changes only the running and finished flags.
        set {
            switch (ConnectionMode) {
                case EConnectionMode.Offline_SinglePlayer:
                    Instance.isGameStarted = value;
                    break;
                case EConnectionMode.Online_MultiPlayer:
                    if (Instance.CurrentRoom != null && IsMasterClient) {
                        Instance.CurrentRoom.SetCustomProperties(
                            Utilities.PHash(ERoomProperties.isGameStarted.ToString(), value));
                    }
                    break;
            }
        }
    }

    public static bool IsGameFinished {
        get {
            switch (ConnectionMode) {
                case EConnectionMode.Offline_SinglePlayer:
                    return Instance.isGameFinished;
                case EConnectionMode.Online_MultiPlayer:
                    // Unlike the two flags above, this reads the key without checking it exists,
                    // so it expects the room to carry isGameFinished, as the room created after a
                    // failed random join does.
                    if (Instance.CurrentRoom != null) {
                        return (bool) Instance.CurrentRoom.CustomProperties[ERoomProperties.isGameFinished.ToString()];
                    }
                    return false;
                default:
                    return false;
            }
        }
        set {
            switch (ConnectionMode) {
                case EConnectionMode.Offline_SinglePlayer:
                    Instance.isGameFinished = value;
                    break;
                case EConnectionMode.Online_MultiPlayer:
                    if (Instance.CurrentRoom != null) {
                        Instance.CurrentRoom.SetCustomProperties(
                            Utilities.PHash(ERoomProperties.isGameFinished.ToString(), value));
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// False with no local actor, for example for a spectator or before actors are created.
    /// </summary>
    public static bool IsDefeated {
        get {
            if (Instance.localHumanActorRef != null) {
                return Instance.localHumanActorRef.IsDefeated;
            }

            return false;
        }
    }

    public static ActorId WinnerId {
        get {
            switch (Instance.connectionMode) {
                case EConnectionMode.Online_MultiPlayer:
                    if (Instance.CurrentRoom.CustomProperties.ContainsKey(ERoomProperties.winnerId.ToString())) {
                        // Room properties carry the id as an int, so it is unboxed as int before
                        // the cast to ActorId.
                        return (ActorId) (int) Instance.CurrentRoom.CustomProperties[ERoomProperties.winnerId.ToString()];
                    }
                    return ActorId.Invalid;
                case EConnectionMode.Offline_SinglePlayer:
                    return Instance.winnerId;
                default:
                    return ActorId.Invalid;
            }
        }
        set {
            switch (Instance.connectionMode) {
                case EConnectionMode.Online_MultiPlayer:
                    // The id is stored as an int, matching the unboxing in the getter.
                    var ht = new Hashtable();
                    ht["winnerId"] = (int) value;
                    Instance.CurrentRoom.SetCustomProperties(ht);
                    break;
                case EConnectionMode.Offline_SinglePlayer:
                    Instance.winnerId = value;
                    break;
            }
        }
    }

    /// <summary>
    /// Reading returns the agreed speed; setting it casts a vote that the master tallies in
    /// MultiSetSpeedIndex.
    /// </summary>
    public ESpeedIndex GameSpeedIndex {
        get { return gameSpeedIndex; }
        set {
            // Spectators have no vote.
            if (IsSpectator) { return; }

            if (IsMasterClient) {
                // The master runs the tally directly instead of messaging itself.
                MultiSetSpeedIndex(LocalPlayer.ID, (int)value);
            }
            else
            {
                // The client's previous vote is kept in its own player properties; an unchanged
                // vote is not resent.
                var previousIndex = (ESpeedIndex) LocalGalaxyAtWarPlayer.GetProperty<int>(EPlayerProperties.SpeedIndex);
                if (value != previousIndex)
                {
                    // Sent only to the master with the default GameStarted filter, as an int
                    // because enum values are not sendable.
                    SendMultiMessage(MasterClientId, "MultiSetSpeedIndex".Hash64bit(), LocalPlayer.ID, (int)value);
                }
            }
        }
    }

    public static string WinnerName {
        // GetActorById logs and returns null for an unknown id, including ActorId.Invalid when
        // nobody has won.
        get { return Instance.GetActorById(WinnerId).Name; }
    }

    public Dictionary<ActorId, GalaxyAtWarActor> Actors {
        get { return actors; }
    }

    public static ActorId LocalHumanActorID {
        // Invalid for spectators and before actors exist.
        get { return Instance.localHumanActorRef != null ? Instance.localHumanActorRef.ID : ActorId.Invalid; }
    }

    public static GalaxyAtWarActor LocalHumanActor {
        get { return Instance.localHumanActorRef; }
    }

    /// <summary>
    /// MessageEvent is the Photon event code; the other values are byte keys inside the message
    /// table. Argument i sits under key 38 + i, so the third argument (i = 2) uses key 40;
    /// MessageElementEnd is 38 + 100 = 138.
    /// </summary>
    public enum EventsId : byte {
        MessageEvent = 30,
        MessageLength = 31,

        MessageName = 32,
        MessageFilter = 33,

        ActorName = 34,

        LevelName = 35,

        MessageElementType_Vector3 = 36,
        MessageElementType = 37,
        MessageElement = 38,
        MessageElementEnd = 38 + 100,
    }

    /// <summary>
    /// Ordinals 0 to 2 index votesList in MultiSetSpeedIndex, whose length of three matches this
    /// enum.
    /// </summary>
    public enum ESpeedIndex {
        Normal,
        Fast,
        VeryFast,
    }

    #endregion

    #region Player Helpers

    public static bool IsSpectator {
        // The cast relies on CreatePlayer building every player as a GalaxyAtWarPlayer.
        get { return ((GalaxyAtWarPlayer)Instance.LocalPlayer).IsSpectator; }
    }

    public static bool IsMasterClient
    {
        get
        {
            // Offline there is no room, so the local side always acts as master.
            if (ConnectionMode == EConnectionMode.Offline_SinglePlayer) { return true; }

            // Online, not yet joined counts as not master, even though the flag below may already
            // be set.
            if (Instance.State != ClientState.Joined) { return false; }

            return ((GalaxyAtWarPlayer)Instance.LocalPlayer).IsMasterClient;
        }
    }

    public static GalaxyAtWarPlayer LocalGalaxyAtWarPlayer
    {
        get { return (GalaxyAtWarPlayer)Instance.LocalPlayer; }
    }

    public static string LocalPlayerName {
        get { return Instance.LocalPlayer.Name; }
    }

    /// <summary>
    /// The load-balancing client builds its players through this override, so each Player in
    /// CurrentRoom is a GalaxyAtWarPlayer and the casts elsewhere depend on it. A null property
    /// table is swapped for an empty one before caching.
    /// </summary>
    protected internal override Player CreatePlayer(string actorName, int actorNumber, bool isLocal, Hashtable actorProperties) {
        GalaxyAtWarPlayer player = new GalaxyAtWarPlayer(actorName, actorNumber, isLocal);

        if (actorProperties == null) {
            actorProperties = new Hashtable();
        }

        player.CacheProperties(actorProperties);

        return player;
    }

    #endregion

    #region Network Bridge Static API

    public void CreateSinglePlayerActors(DifficultyDescriptor[] difficultyIndices)
    {
        // Offline only; online actors come from CreateMultiplayerActors.
        if (ConnectionMode == EConnectionMode.Online_MultiPlayer) { return; }
        
        // Each actor takes six consecutive entries: id, isHuman, isDefeated, name, player id and
        // difficulty index, the layout MultiCreateActors reads back.
        var data = new ArrayList();

        // neutral player
        data.Add(-1);
        data.Add(false);
        data.Add(false);
        data.Add("Neutral Systems");
        // Neutral and AI actors are attached to the master, which offline is the local player.
        data.Add(MasterClientId);
        data.Add(-1);

        // local player
        int actorIndex = 0;
        data.Add(actorIndex);
        data.Add(true);
        data.Add(false);
        data.Add(ProfilesManager.GetActiveProfileNick());
        // The local player's record uses player id 0 rather than LocalPlayerID; this still works
        // because MultiCreateActors takes any human actor as the local one offline.
        data.Add(actorIndex);
        data.Add(-1);

        for (int i = 0; i < difficultyIndices.Length; i++)
        {
            if(difficultyIndices[i].IsValid)
            {
                // AI ids follow the descriptor's position and invalid descriptors are skipped, so
                // descriptors [valid, invalid, valid] give AI ids 4 and 6.
                data.Add(4 + i);
                data.Add(false);
                data.Add(false);
                data.Add(difficultyIndices[i].DifficultyName);
                data.Add(MasterClientId);
                data.Add(difficultyIndices[i].difficultyIndex);
            }
        }

        // Offline the broadcast skips the network and only invokes MultiCreateActors locally.
        BroadcastMultiMessage(ReadinessState.None, false, "MultiCreateActors".Hash64bit(), data);
    }

    /// <summary>
    /// Builds three six-entry records, eighteen entries in all: neutral -1, local 0 and one AI with
    /// id 4, an empty name and the given difficulty.
    /// </summary>
    public void CreateMissionActors(int opponentDifficulty) {
        if (ConnectionMode == EConnectionMode.Online_MultiPlayer) { return; }

        var data = new ArrayList();

        // neutral player
        data.Add(-1);
        data.Add(false);
        data.Add(false);
        data.Add("Neutral Systems");
        data.Add(MasterClientId);
        data.Add(-1);

        // local player
        int actorIndex = 0;
        data.Add(actorIndex);
        data.Add(true);
        data.Add(false);
        data.Add(ProfilesManager.GetActiveProfileNick());
        data.Add(actorIndex);
        data.Add(-1);

        // ai player
        data.Add(4);
        data.Add(false);
        data.Add(false);
        data.Add(string.Empty);
        data.Add(MasterClientId);
        data.Add(opponentDifficulty);

        BroadcastMultiMessage(ReadinessState.None, false, "MultiCreateActors".Hash64bit(), data);
    }

    /// <summary>
    /// Online only. Non-spectator humans get ids 0, 1, … in the room's player order and AI actors
    /// continue the count; two players and one AI give ids 0, 1, 2 plus neutral -1, twenty-four
    /// entries.
    /// </summary>
    public void CreateMultiplayerActors()
    {
        if (ConnectionMode == EConnectionMode.Offline_SinglePlayer) { return; }
        
        var data = new ArrayList();

        // neutral player
        data.Add(-1);
        data.Add(false);
        data.Add(false);
        data.Add("Neutral Systems");
        data.Add(MasterClientId);
        data.Add(-1);

        // human players
        int actorIndex = 0;
        foreach (GalaxyAtWarPlayer player in CurrentRoom.Players.Values) {
            if (!player.IsSpectator) {
                data.Add(actorIndex++);
                data.Add(true);
                data.Add(false);
                data.Add(player.Name);
                data.Add(player.ID);
                data.Add(-1);
            }
        }

        // AI player(s)
        int aiPlayersCount = CurrentRoom.GetProperty<int>(ERoomProperties.aiPlayersCount);
        for (int i = 0; i < aiPlayersCount; i++)
        {
            data.Add(actorIndex++);
            data.Add(false);
            data.Add(false);
            int difficultyIndex = CurrentRoom.GetProperty<int>(string.Format("aiPlayer{0}_Index", i));
            string aiName = AIManager.GetNameForDifficultyIndex(difficultyIndex);

            data.Add(aiName);
            data.Add(MasterClientId);
            data.Add(difficultyIndex);
        }

        // Filter None with spectators excluded; spectators get the actor list later from
        // SendGameStateToPlayer.
        BroadcastMultiMessage(ReadinessState.None, false, "MultiCreateActors".Hash64bit(), data);
    }
    
    /// <summary>
    /// Builds a single six-entry record; MultiCreateActors throws if the id is already in use on a
    /// client.
    /// </summary>
    public void CreateAIActor(ActorId id, int difficultyIndex)
    {
        var data = new ArrayList();
        data.Add((int)id);
        data.Add(false);
        data.Add(false);
        string aiName = AIManager.GetNameForDifficultyIndex(difficultyIndex);
        data.Add(aiName);
        data.Add(MasterClientId);
        data.Add(difficultyIndex);

        // The short overload uses the GameStarted filter, so clients not yet at that readiness
        // queue the call.
        BroadcastMultiMessage("MultiCreateActors".Hash64bit(), data);
    }

    public void ChangeAIActorDifficultyLevel(ActorId id, int newDiffLevel)
    {
        // ActorId is in the sendable type set, so the id goes out without conversion.
        BroadcastMultiMessage("MultiChangeAIActorDifficultyLevel".Hash64bit(), id, newDiffLevel);
    }

    /// <summary>
    /// Disposes every actor before dropping them, then resets the local actor, speed index and game
    /// timer for the next game.
    /// </summary>
    public void Cleanup() {
        foreach (GalaxyAtWarActor actor in actors.Values) {
            actor.Dispose();
        }

        actors.Clear();
        localHumanActorRef = null;
        // Only the stored index is reset; the timer multiplier is left to GalaxyAtWarTimer.Reset.
        gameSpeedIndex = ESpeedIndex.Normal;

        GalaxyAtWarTimer.Reset();
    }

    [NetExport]
    public static void MultiCreateActors(ArrayList actorList) {
        // Steps through six-entry records; a count that is not a multiple of six fails on an
        // out-of-range index in the last record.
        for (int index = 0; index < actorList.Count; index += 6) {
            // Ids arrive as boxed ints, so they are unboxed as int first.
            var actorId = (ActorId) (int) actorList[index];
            bool isHuman = (bool) actorList[index + 1];
            bool isDefeated = (bool) actorList[index + 2];
            string name = (string) actorList[index + 3];
            int playerId = (int) actorList[index + 4];
            int diffIndex = (int) actorList[index + 5];

            
            var actor = new GalaxyAtWarActor(actorId, isHuman, name, playerId, diffIndex);
            actor.IsDefeated = isDefeated;

            // Throws on an id already present, which is why Cleanup clears the dictionary between
            // games.
            Instance.actors.Add(actorId, actor);

            if (isHuman) {
                // Online the local actor is the human whose player id matches this client; offline
                // the only human is taken as local.
                if (playerId == LocalPlayerID || ConnectionMode == EConnectionMode.Offline_SinglePlayer) {
                    Instance.localHumanActorRef = actor;
                }
            }

            if (isHuman) {
                // Offline there is no room, so GetPlayerById returns null and no player link is
                // made.
                GalaxyAtWarPlayer player = Instance.GetPlayerById(playerId);
                if (player != null) {
                    player.Actor = actor;
                }
            }
        }

        // Analytics are set up once all actors of the list exist.
        GalaxyAtWarAnalytics.SetupActors();
    }

    [NetExport]
    public static void MultiChangeAIActorDifficultyLevel(ActorId id, int difficultyLevel)
    {
        GalaxyAtWarActor actor = Instance.GetActorById(id);
        // Expects the actor to exist; GetActorById returns null for an unknown id.
        actor.MyDifficultyIndex = difficultyLevel;
    }

    public void SendReadiness(ReadinessState readiness) {
        // Filter None so the master never holds it back; the master itself reaches the
        // local-invoke branch and records its own readiness.
        SendMultiMessage(MasterClientId, ReadinessState.None, true, "MultiSetReadiness".Hash64bit(), LocalPlayerID, (int)readiness);
        ((GalaxyAtWarPlayer)LocalPlayer).readinessState = readiness;
        MCDebug.Logger.LogInfo<Multiplayer>("Sending readiness: " + readiness.ToString());
    }

    [NetExport]
    public static void MultiSetReadiness(int id, int readiness) {
        // Offline there are no room players, so the call does nothing.
        if (ConnectionMode == EConnectionMode.Online_MultiPlayer) {
            Instance.GetPlayerById(id).readinessState = (ReadinessState) readiness;
        }
    }

    [NetExport]
    public static void MultiSetSpeedIndex(int id, int speedIndex) {
        // Online only the master should tally; the assertion only logs.
        MasterClientAssertion();
        // Broadcasting the vote first runs MultiPlayerVotesForSpeedIndex locally, storing it
        // before the tally below reads the properties.
        Instance.BroadcastMultiMessage("MultiPlayerVotesForSpeedIndex".Hash64bit(), id, speedIndex);

        var prevSpeedIndex = (int)Instance.GameSpeedIndex;

        if (ConnectionMode == EConnectionMode.Online_MultiPlayer) {
            // One counter per ESpeedIndex value; a stored vote outside 0 to 2 throws
            // IndexOutOfRangeException.
            var votesList = new int[3];

            // Every room player is counted, spectators included, using whatever SpeedIndex each
            // one has stored.
            foreach (GalaxyAtWarPlayer player in Instance.CurrentRoom.Players.Values) {
                var playerSpeedIndex = player.GetProperty<int>(EPlayerProperties.SpeedIndex);
                votesList[playerSpeedIndex]++;
            }

            int max = -1;
            int maxVal = -1;

            for (int i = 0; i < votesList.Length; i++) {
                // Strict greater-than keeps the first highest count, so ties go to the slower
                // index: votes Normal 1, Fast 2, VeryFast 0 pick Fast, while Normal 1, Fast 1 pick
                // Normal.
                if (votesList[i] > max)
                {
                    max = votesList[i];
                    maxVal = i;
                }
            }

            // The new speed is broadcast only when the winner differs from the current speed.
            if (maxVal != prevSpeedIndex)
            {
                Instance.BroadcastMultiMessage("MultiSetNewSpeedIndex".Hash64bit(), maxVal);
            }
        }
        else
        {
            // Offline the requested speed is adopted as is.
            Instance.BroadcastMultiMessage("MultiSetNewSpeedIndex".Hash64bit(), speedIndex);
        }
    }

    [NetExport]
    public static void MultiSetNewSpeedIndex(ESpeedIndex speedIndex) {

        // The index is stored even for a value none of the cases below handles, which leaves the
        // multiplier unchanged.
        Instance.gameSpeedIndex = speedIndex;

        switch (speedIndex) {
            case ESpeedIndex.Normal:
                // Normal, Fast and VeryFast scale game time by 1, 2 and 5.
                GalaxyAtWarTimer.SetMultiplier(1f);
                break;
            case ESpeedIndex.Fast:
                GalaxyAtWarTimer.SetMultiplier(2f);
                break;
            case ESpeedIndex.VeryFast:
                GalaxyAtWarTimer.SetMultiplier(5f);
                break;
        }
    }

    [NetExport]
    public static void MultiPlayerVotesForSpeedIndex(int id, int speedIndex) {
        if (ConnectionMode == EConnectionMode.Online_MultiPlayer) {
            // Stores the voter's choice on this client's copy of that player, where the master's
            // tally reads it.
            Instance.GetPlayerById(id).SetProperty(EPlayerProperties.SpeedIndex, speedIndex);
        }
    }

    #endregion

    #region Network Messaging

    [NetExport]
    public static void MultiBroadcastAssertion(int Id, string methodName) {
        // Run on the master when a non-master client calls BroadcastMultiMessage.
        Debug.LogError("Client " + Id + " was trying to broadcast message " + methodName);
    }

    [NetExport]
    public static void MultiPromoteFromSpectatorToPlayer(int playerId) {
        // Promotion happens only while fewer non-spectators than map seats exist: on a four-player
        // map with three players the spectator is promoted, with four nothing changes.
        IEnumerable<Player> players = Instance.CurrentRoom.Players.Values.Where(p => !((GalaxyAtWarPlayer)p).IsSpectator);

        if (players.Count() < GameMaxPlayersCount) {
            var player = Instance.GetPlayerById(playerId);

            // Also clears the ready flag, so a promoted player has to mark ready again.
            player.SetCustomProperties(Utilities.PHash(
                EPlayerProperties.IsSpectator.ToString(), false,
                EPlayerProperties.IsReadyToStart.ToString(), false));
        }
    }

    [NetExport]
    public static void MultiDowngradeFromPlayerToSpectator(int playerId) {
        // Mirror of the promotion rule against spectator seats; a six-player map leaves zero
        // seats, so no one is ever moved to spectator there.
        IEnumerable<Player> players = Instance.CurrentRoom.Players.Values.Where(p => ((GalaxyAtWarPlayer)p).IsSpectator == true);

        if (players.Count() < GameMaxSpectatorsCount)
        {
            var player = Instance.GetPlayerById(playerId);
 
            player.SetCustomProperties(Utilities.PHash(
                EPlayerProperties.IsSpectator.ToString(), true,
                EPlayerProperties.IsReadyToStart.ToString(), false));
        }
        
    }

    // Photon Defines
    #region Photon Stuff
    public override void OnOperationResponse(OperationResponse operationResponse) {
        // The base client processes the response first, so its state is current before the checks
        // below.
        base.OnOperationResponse(operationResponse);
        MCDebug.Logger.LogInfo<PhotonCloud>(operationResponse.ToStringFull());
        switch (operationResponse.OperationCode) {
            case OperationCode.Authenticate:
                // Messages are kept in ErrorMessageToShow as well as logged.
                if (operationResponse.ReturnCode == ErrorCode.InvalidAuthentication) {
                    ErrorMessageToShow = string.Format(
                        "Authentication failed. Your AppId: {0}.\nMake sure to set the AppId in LobbyUI.cs by replacing \"<insert your app id here>\".\nResponse: {1}",
                        AppId, operationResponse.ToStringFull());

                    DebugReturn(DebugLevel.ERROR, ErrorMessageToShow);
                }

                if(operationResponse.ReturnCode == ErrorCode.InvalidOperationCode || operationResponse.ReturnCode == ErrorCode.InternalServerError)
                {
                    ErrorMessageToShow = string.Format(
                        "Authentication failed. You successfully connected but the server ({0}) but it doesn't know the 'authenticate'. Check if it runs the Loadblancing server-logic.\nResponse: {1}",
                        MasterServerAddress, operationResponse.ToStringFull());

                    DebugReturn(DebugLevel.ERROR, ErrorMessageToShow);
                }

                if (operationResponse.ReturnCode == ErrorCode.MaxCcuReached) {
                    ErrorMessageToShow = string.Format(
                        "Authentication failed, as the server is full. Please try again later.");

                    DebugReturn(DebugLevel.ERROR, ErrorMessageToShow);
                }
                break;

            case OperationCode.CreateGame: {
                    // Warns when the game server the master returned points back at the local
                    // machine.
                    if (!string.IsNullOrEmpty(GameServerAddress) && GameServerAddress.StartsWith("127.0.0.1")) {
                        ErrorMessageToShow = string.Format(
                            "The master forwarded you to a gameserver with address: {0}.\nThat address points to 'this computer' anywhere. This might be a configuration error in the game server.",
                            GameServerAddress);

                        DebugReturn(DebugLevel.ERROR, ErrorMessageToShow);
                    }

                    break;

                }

            case OperationCode.JoinRandomGame:
                if (!string.IsNullOrEmpty(GameServerAddress) && GameServerAddress.StartsWith("127.0.0.1"))
                {
                    ErrorMessageToShow = string.Format(
                        "The master forwarded you to a gameserver with address: {0}.\nThat address points to 'this computer' anywhere. This might be a configuration error in the game server.",
                        GameServerAddress);

                    DebugReturn(DebugLevel.ERROR, ErrorMessageToShow);
                }
                
                // Any non-zero return code on a random join leads to creating a new room with the
                // running and finished flags set to false, the keys that IsGameFinished reads.
                if (operationResponse.ReturnCode != 0)
                {
                    OpCreateRoom(null, true, true, 2, Utilities.PHash(ERoomProperties.isGameRunning.ToString(), false,
                        ERoomProperties.isGameFinished.ToString(), false), null);
                }

                break;
        }
    }

    public override void OnEvent(EventData photonEvent) {
        switch (photonEvent.Code) {
            // hijack delegate because we want to do stuff with master when player joins/leaves
            case EventCode.Join: {
                    // The base client adds the joining player first, so OnPlayerJoined finds it in
                    // CurrentRoom.Players.
                    base.OnEvent(photonEvent);
                    DebugReturn(DebugLevel.INFO, "Player " + photonEvent.Parameters[(byte)ParameterCode.ActorNr] + " joined the game.");

                    int playerId = (int)photonEvent[(byte)ParameterCode.ActorNr];
                    OnPlayerJoined(playerId);
                        
                }
                break;

            // The base client is not called for leaves, so the player is still in the room when
            // OnPlayerLeft reads it, and OnPlayerLeft removes it itself.
            case EventCode.Leave:
                DebugReturn(DebugLevel.INFO, "Player " + photonEvent.Parameters[(byte)ParameterCode.ActorNr] + " left the game.");
                int playerLeftId = (int)photonEvent[(byte)ParameterCode.ActorNr];
                OnPlayerLeft(playerLeftId);
                break;

            // Method invocation marker
            case (byte)EventsId.MessageEvent: {
                    // Events without a sender id are ignored.
                    int sender = ReadIntFromEventData((byte) ParameterCode.ActorNr, photonEvent.Parameters, -1);
                    if (sender != -1) {
                        var content = ReadObjectFromEventData<Hashtable>(ParameterCode.CustomEventContent, photonEvent.Parameters);
                        if (content != null) {

                            // The id is stored as a long; 0 stands for missing and drops the
                            // event.
                            ulong eventId = ReadUlongFromEventData((byte)EventsId.MessageName, content, (ulong)0);
                            if (eventId == 0)
                            {
                                return;
                            }

                            MethodInfo methodInfo = null;
                            if (!_allRMIExports.TryGetValue(eventId, out methodInfo)) {
                                DebugReturn(DebugLevel.ERROR, "Couldn't find method Id " + eventId.ToString("x8"));
                                return;
                            }

                            // A message without a filter entry is dropped.
                            int filterLevel = ReadIntFromEventData((byte)EventsId.MessageFilter, content, -1);
                            if (filterLevel == -1) { return; }

                            // A missing length counts as zero arguments; arguments are then read
                            // from keys 38, 39, and so on.
                            int messageLength = ReadIntFromEventData((byte)EventsId.MessageLength, content, 0);
                            object[] parameters = new object[messageLength];
                            for (int i = 0; i < messageLength; i++) {
                                parameters[i] = content[(byte)((int)EventsId.MessageElement + i)];
                            }

                            // The master never filters. Another client holds back any call whose
                            // filter value exceeds its own readiness value and queues it for
                            // FlushFilteredMethods rather than running it.
                            if (!IsMasterClient && filterLevel > (int)ReadinessState) {
                                MCDebug.Logger.LogInfo<Multiplayer>("Method " + methodInfo.Name + " not allowed to invoke due to filterLevel ( ML: " + filterLevel + ", RS: " + (int)ReadinessState + ").");
                                filteredMethodsList.Add(new MethodEntry(methodInfo, parameters));
                                return;
                            }

                            string methodArgsString = string.Empty;
                            for (int i = 0; i < messageLength; i++) {
                                methodArgsString += parameters[i].ToString() + (i < messageLength - 1 ? "," : string.Empty);
                            }
                            
                            DebugReturn(DebugLevel.INFO, "Calling method " + methodInfo.Name + " with params (" + methodArgsString + ") received from player " + sender);
                            // Invoked on a null target; an argument count or type that does not
                            // match the method makes MethodInfo.Invoke throw.
                            methodInfo.Invoke(null, parameters);
                        }
                    }
                }
                break;

            default:
                // All other events go to the base client unchanged.
                base.OnEvent(photonEvent);
                MCDebug.Logger.LogInfo<PhotonCloud>("Photon: OnEvent: " + photonEvent.ToStringFull());
                break;
        }
    }

    /// <summary>
    /// Debug output of low level api (and this client).
    /// </summary>
    public override void DebugReturn(DebugLevel level, string message) {
        // The base client gets every message; only INFO, ALL, WARNING and ERROR are also routed to
        // the game log.
        base.DebugReturn(level, message);
        switch (level) {
            case DebugLevel.INFO:
            case DebugLevel.ALL:
                MCDebug.Logger.LogInfo<PhotonCloud>(message);
                break;

            case DebugLevel.WARNING:
                MCDebug.Logger.LogWarning<PhotonCloud>(message);
                break;

            case DebugLevel.ERROR:
                MCDebug.Logger.LogError<PhotonCloud>(message);
                break;
        }
    }

    public override void OnStatusChanged(StatusCode statusCode) {
        base.OnStatusChanged(statusCode);
        switch (statusCode) {
            case StatusCode.ExceptionOnConnect:
            case StatusCode.Exception:
                Debug.LogWarning("Exception on connection level. Is the server running? Is the address (" + MasterServerAddress + ") reachable?");
                // Connection exceptions go through the same OnDisconnected handling as server
                // disconnects.
                OnDisconnected(statusCode);
                break;

            case StatusCode.SecurityExceptionOnConnect:
                MCDebug.Logger.LogWarning<Multiplayer>("Security exception! trying to reconnect...");
                OnDisconnected(statusCode);
                // After the disconnect handling a fresh connection attempt follows at once.
                Connect();
                break;

            case StatusCode.TimeoutDisconnect:
            case StatusCode.DisconnectByServer:
                MCDebug.Logger.LogWarning("Disconnected by server. Disconnect cause: " + DisconnectedCause.ToString());
                OnDisconnected(statusCode);
                break;

            default:
                MCDebug.Logger.LogInfo<PhotonCloud>("Status changed: " + statusCode.ToString());
                break;
        }
    }

    public GalaxyAtWarPlayer GetPlayerById(int id)
    {
        // Null when not in a room or when the id is unknown.
        if (CurrentRoom != null && CurrentRoom.Players.ContainsKey(id)) {
            return CurrentRoom.Players[id] as GalaxyAtWarPlayer;
        }
        
        return null;
    }

    public GalaxyAtWarActor GetActorById(ActorId actorId)
    {
        // Logs and returns null for an unknown id, so callers that dereference the result need the
        // actor to exist.
        if (!actors.ContainsKey(actorId)) {
            Debug.LogError("Actor with ID: " + actorId + " not found!");
            return null;
        }

        return actors[actorId];
    }

    // ************************************************************************
    // GENERIC RMI CALLS
    // Purpose:  Provide generic method for local and remote method invocation.
    // ************************************************************************
    /// <summary>
    /// Send a method invocation to a specified player (identified by its ID).
    /// </summary>
    /// <param name="receiverId">
    /// ID of the targeted player that should call the method.
    /// </param>
    /// <param name="messageId">
    /// Method identifier.
    /// </param>
    /// <param name="messageParameters">
    /// Arguments to be passed to the method.
    /// </param>
    public void SendMultiMessage(int receiverId, ulong messageId, params object[] messageParameters) {
        // Defaults: GameStarted filter and spectators allowed.
        SendMultiMessage(receiverId, ReadinessState.GameStarted, true, messageId, messageParameters);
    }

    public void SendMultiMessage(int receiverId, ReadinessState filterLevel, bool allowSpectators, ulong messageId, params object[] messageParameters)
    {
        // Online while not joined the message is dropped; offline the check is skipped.
        if (ConnectionMode == EConnectionMode.Online_MultiPlayer && State != ClientState.Joined) {
            MCDebug.Logger.LogError<Multiplayer>("Cannot send message, as client is not connected.");
            return;
        }

        MethodInfo methodInfo = null;
        // Ids without a registered method are dropped before anything is sent.
        if (!_allRMIExports.TryGetValue(messageId, out methodInfo)) {
            DebugReturn(DebugLevel.ERROR, "Hey! You're trying to send a message that is not defined !");
            return;
        }

        // A message to oneself runs at once with the original arguments, skipping conversion,
        // filter and spectator checks; offline this is the only branch that does anything, and
        // other receivers get nothing.
        if (receiverId == LocalPlayerID) {
            methodInfo.Invoke(null, messageParameters);
        } else if (connectionMode == EConnectionMode.Online_MultiPlayer) {
            var content = new Hashtable();

            // Method ID
            content.Add((byte)EventsId.MessageName, (long)messageId);
            // Method filter
            content.Add((byte)EventsId.MessageFilter, (int)filterLevel);
            // Message Length
            content.Add((byte)EventsId.MessageLength, messageParameters.Length);

            for (int index = 0; index < messageParameters.Length; index++) {
                object value = messageParameters[index];
                Type convertibleType = null;
                // A null argument throws here, since GetType needs an instance.
                Type type = value.GetType();
                // An empty branch: listed types pass unchanged.
                if (_serializableDatatypes.Contains(type)) {
                }
                else if (_convertibleSerializableDatatypes.TryGetValue(type, out convertibleType))
                {
                    value = Convert.ChangeType(value, convertibleType);
                }
                else
                {
                    DebugReturn(DebugLevel.WARNING, String.Format("Photon: SendMultiMessage cannot send value of type '{0}'", value.GetType().Name));
                    // One unsendable argument drops the whole message.
                    return;
                }

                content.Add((byte)((int)EventsId.MessageElement + index), value);
            }

            GalaxyAtWarPlayer receivingPlayer = Instance.GetPlayerById(receiverId);

            // With spectators excluded, a spectator receiver gets nothing; GetPlayerById must find
            // the receiver in the room for this check.
            if (allowSpectators || !receivingPlayer.IsSpectator) {
                // Sent reliably on channel 0 to just this one actor.
                loadBalancingPeer.OpRaiseEvent((byte)EventsId.MessageEvent, content, true,
                                    0, new int[] { receiverId });
            }
        }

        string methodArgsString = string.Empty;
        for (int i = 0; i < messageParameters.Length; i++)
        {
            methodArgsString += messageParameters[i].ToString() + ", ";
        }

        MCDebug.Logger.LogInfo<Multiplayer>("Sending RPC event to player " + receiverId + ": " + methodInfo.Name + " with arguments " + methodArgsString);
    }

    /// <summary>
    /// Send a method invocation to all other players in a multiplayer game and invoke it locally as well.
    /// </summary>
    /// <param name="messageId">
    /// Method identifier.
    /// </param>
    /// <param name="messageParameters">
    /// Arguments to be passed to the method.
    /// </param>
    public void BroadcastMultiMessage(ulong messageId, params object[] messageParameters) {
        // Defaults: GameStarted filter and spectators allowed.
        BroadcastMultiMessage(ReadinessState.GameStarted, true, messageId, messageParameters);
    }

    public void BroadcastMultiMessage(ReadinessState filterLevel, bool allowSpectators, ulong messageId, params object[] messageParameters)
    {
        // Same connection rule as SendMultiMessage.
        if (ConnectionMode == EConnectionMode.Online_MultiPlayer && State != ClientState.Joined) {
            MCDebug.Logger.LogError<Multiplayer>("Cannot send message, as client is not connected.");
            return;
        }

        MethodInfo methodInfo = null;
        if (!_allRMIExports.TryGetValue(messageId, out methodInfo)) {
            DebugReturn(DebugLevel.ERROR, "Hey! You're trying to send a message that is not defined !");
            return;
        }


        if (connectionMode == EConnectionMode.Online_MultiPlayer) {
            // A non-master broadcast is reported to the master but is still sent.
            if (!IsMasterClient) {
                Debug.LogError("Client " + LocalPlayer.ID + " is trying to broadcast multi message: " + methodInfo.Name);
                SendMultiMessage(CurrentRoom.MasterClientId, "MultiBroadcastAssertion".Hash64bit(), LocalPlayerID, methodInfo.Name);
            }

            var content = new Hashtable();

            // Method ID
            content.Add((byte)EventsId.MessageName, (long)messageId);
            // Method filter
            content.Add((byte)EventsId.MessageFilter, (int)filterLevel);
            // Message Length
            content.Add((byte)EventsId.MessageLength, messageParameters.Length);

            for (int index = 0; index < messageParameters.Length; index++) {
                object value = messageParameters[index];

                Type convertibleType = null;
                Type type = value.GetType();
                // Same conversion rules as SendMultiMessage: exact listed types pass, unsigned
                // ones become signed, anything else drops the message, including the local
                // invocation at the end.
                if (_serializableDatatypes.Contains(type)) { } else if (_convertibleSerializableDatatypes.TryGetValue(type, out convertibleType)) {
                    value = Convert.ChangeType(value, convertibleType);
                } else {
                    DebugReturn(DebugLevel.WARNING, String.Format("Photon: SendMultiMessage cannot send value of type '{0}'", value.GetType().Name));
                    return;
                }
                    
                content.Add((byte)((int)EventsId.MessageElement + index), value);
            }

            if (allowSpectators) {
                 // Sent to all other players and not cached, so players who join later never
                 // receive it.
                 loadBalancingPeer.OpRaiseEvent((byte)EventsId.MessageEvent, content, true,
                                     0, ExitGames.Client.Photon.Lite.EventCaching.DoNotCache, ExitGames.Client.Photon.Lite.ReceiverGroup.Others);

            } else {
                // Targets every remote player who is not a spectator, by explicit id list.
                int[] nonSpectatorsIds = Instance.CurrentRoom.Players.Values
                    .Where(p => !((GalaxyAtWarPlayer)p).IsSpectator && !p.IsLocal)
                    .Select(p => p.ID).ToArray();
                 loadBalancingPeer.OpRaiseEvent((byte)EventsId.MessageEvent, content, true,
                     0, nonSpectatorsIds, ExitGames.Client.Photon.Lite.EventCaching.DoNotCache);
            }
        }

        string methodArgsString = string.Empty;
        for (int i = 0; i < messageParameters.Length; i++) {
            methodArgsString += messageParameters[i].ToString() + ", ";
        }

        MCDebug.Logger.LogInfo<Multiplayer>("Broadcasting RPC event " + methodInfo.Name + " with arguments " + methodArgsString);

        // The local call runs after sending and with the original, unconverted arguments, in both
        // modes.
        methodInfo.Invoke(null, messageParameters);
    }

    // Helper method for extracting network event data parameters
    private T ReadObjectFromEventData<T>(byte eventId, Dictionary<byte, object> parameters) where T : class {
        object temp = null;
        parameters.TryGetValue(eventId, out temp);
        if (temp != null && temp is T) {
            return temp as T;
        } else {
            return null;
        }
    }

    private int ReadIntFromEventData(byte eventId, Dictionary<byte, object> parameters, int defaultValue) {
        object temp = null;
        parameters.TryGetValue(eventId, out temp);
        // Only a boxed int matches; any other numeric type gives the default.
        if (temp != null && temp is int) {
            return (int)temp;
        } else {
            return defaultValue;
        }
    }

    private int ReadIntFromEventData(byte eventId, Hashtable parameters, int defaultValue) {
        object temp = null;

        if (parameters.ContainsKey(eventId))
        {
            temp = parameters[eventId];
        }

        if (temp != null && temp is int) {
            return (int)temp;
        } else {
            return defaultValue;
        }
    }

    private ulong ReadUlongFromEventData(byte eventId, Hashtable parameters, ulong defaultValue) {
        object temp = null;

        if (parameters.ContainsKey(eventId)) {
            temp = parameters[eventId];
        }

        // Only a boxed long matches, the form the send paths write.
        if (temp != null && temp is long) {
            return (ulong)(long)temp;
        } else {
            return defaultValue;
        }
    }

    private string ReadStringFromEventData(byte eventId, Hashtable parameters, string defaultValue) {
        object temp = null;

        if (parameters.ContainsKey(eventId)) {
            temp = parameters[eventId];
        }

        // Anything but a string gives the default.
        if (temp != null && temp is string) {
            return (string)temp;
        } else {
            return defaultValue;
        }
    }
    #endregion

    protected void OnPlayerLeft(int playerId) {
        // The player is still in the room here because OnEvent does not pass leave events to the
        // base client.
        GalaxyAtWarPlayer leavingPlayer = Instance.GetPlayerById(playerId);
        
        if (leavingPlayer.IsSpectator) {
            Chat.PostSystemMessage("Spectator " + leavingPlayer.Name + " has left.");
        } else {
            Chat.PostSystemMessage("Player " + leavingPlayer.Name + " has left the game.");
        }

        // Running but not started is the wait before the game begins; leaving then is treated as
        // harmless.
        if (IsGameRunning && !IsGameStarted) {
            // if we're waiting for game to start and disconnect, it's ok
            if (leavingPlayer.IsSpectator) {
                CurrentRoom.Players.Remove(playerId);
            }
            else
            {
                CurrentRoom.Players.Remove(playerId);
                // A leaving non-spectator also gives up its actor.
                ReleaseActorForPlayer(leavingPlayer);
            }
        } else if (IsGameRunning && !IsGameFinished) {
            if (IsMasterClient) {
                // The master reports a live player's drop to the game core before removing the
                // player.
                if (leavingPlayer.Actor != null && !leavingPlayer.Actor.IsDefeated)
                {
                    GalaxyAtWarCore.MasterClient_PlayerDropped(leavingPlayer.Actor.ID);
                }
                CurrentRoom.Players.Remove(playerId);
                
            } else if (leavingPlayer.IsMasterClient) {
                // When the leaving player was master, other clients remove it through the room's
                // RemovePlayer instead of the player dictionary.
                CurrentRoom.RemovePlayer(leavingPlayer.ID);
            }
            else
            {
                CurrentRoom.Players.Remove(playerId);
            }

            // Runs for every departure during a running game; ReleaseActorForPlayer ignores
            // players without an actor.
            ReleaseActorForPlayer(leavingPlayer);
        } else if (!IsGameRunning && !IsGameStarted) {
            CurrentRoom.Players.Remove(playerId);
        } else {
            CurrentRoom.Players.Remove(playerId);
        }
    }

    private void ReleaseActorForPlayer(GalaxyAtWarPlayer player)
    {
        if(player.Actor != null)
        {
            var actor = player.Actor;
            // The actor stays in actors but no longer belongs to any player and counts as
            // defeated.
            actor.PlayerId = -1;
            actor.IsDefeated = true;
        }
    }

    protected void OnPlayerJoined(int playerId) {
        GalaxyAtWarPlayer joiningPlayer = Instance.GetPlayerById(playerId);
        // The local player joining resets its own readiness to None.
        if (joiningPlayer.IsLocal) { // On new player, reset your local readiness to None
            joiningPlayer.readinessState = ReadinessState.None;
        }

        // Counts non-spectators as currently cached, the joining player included.
        int nonSpectatorsCount = CurrentRoom.Players.Values.Where(p => !((GalaxyAtWarPlayer)p).IsSpectator).Count();

        bool becomeSpectator = false;

        // A join makes a spectator when the count exceeds map seats or a game is running: a fifth
        // non-spectator on a four-player map, or anyone joining mid-game.
        if (nonSpectatorsCount > GameMaxPlayersCount || IsGameRunning) {
            becomeSpectator = true;
        } else {
            becomeSpectator = false;
        }

        if (IsMasterClient) {
            // The master publishes the spectator flag to everyone; other clients only cache it so
            // their view already matches.
            joiningPlayer.SetCustomProperties(Utilities.PHash(EPlayerProperties.IsSpectator.ToString(), becomeSpectator));
        }
        else
        {
            joiningPlayer.CacheProperties(Utilities.PHash(EPlayerProperties.IsSpectator.ToString(), becomeSpectator));
        }

        // Joins are announced only for other players.
        if (LocalPlayerID != playerId) {
            if (becomeSpectator) {
                Chat.PostSystemMessage("Spectator " + joiningPlayer.Name + " has joined.");
            } else
            {
                Chat.PostSystemMessage("Player " + joiningPlayer.Name + " has joined the game.");
            }
        }
        
    }

    private void SendGameStateToPlayer(int id) {
        // Only the master sends state, and only while a game is running.
        if (!IsMasterClient || !IsGameRunning) { return; }

        ArrayList actorData = new ArrayList();
        // Actors are packed in the same six-entry layout that MultiCreateActors reads.
        foreach (GalaxyAtWarActor actor in actors.Values) {
            actorData.Add(actor.ID);
            actorData.Add(actor.IsHuman);
            actorData.Add(actor.IsDefeated);
            actorData.Add(actor.Name);
            actorData.Add(actor.PlayerId);
            actorData.Add(actor.MyDifficultyIndex);

        }

        // Filter LevelLoaded, so a receiver below that readiness queues it.
        SendMultiMessage(id, ReadinessState.LevelLoaded, true, "MultiCreateActors".Hash64bit(), actorData);

        ArrayList analyticsData = new ArrayList();
        foreach(GalaxyAtWarActor actor in actors.Values) {
            GalaxyAtWarAnalytics analytics = GalaxyAtWarAnalytics.GetForActor(actor.ID);
            if (analytics != null) {
                // Only each argument's top-level type is checked when sending, so these tables
                // inside an ArrayList are not checked against the type set.
                System.Collections.Hashtable analyticsActorData = analytics.ToHashtable();
                analyticsActorData["ActorId"] = actor.ID;
                analyticsData.Add(analyticsActorData);
            }
        }
        
        ArrayList armiesDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<Army>();
        ArrayList connectionsDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<SpaceConnection>();
        ArrayList planetsDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<PlanetSystem>();
        ArrayList groupsDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<FleetGroup>();
        ArrayList fleetsDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<Fleet>();
        ArrayList transportFlotDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<TransportFleet>();
        ArrayList requestsDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<ResourceRequest>();
        ArrayList extractionTasksDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<ExtractionTask>();
        ArrayList productionTasksDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<ProductionTask>();
        ArrayList fleetBattlesDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<FleetBattle>();
        ArrayList planetInvasionsDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<PlanetInvasion>();
        ArrayList planetSiegesDataArrayList = GalaxyAtWarObject.SerializeObjectsOfType<PlanetSiege>();

        // MultiGameSetup is invoked with these arguments by position, so this order is its
        // parameter order.
        SendMultiMessage(id, ReadinessState.LevelLoaded, true, "MultiGameSetup".Hash64bit(),
                            analyticsData, planetsDataArrayList, armiesDataArrayList, connectionsDataArrayList, groupsDataArrayList, fleetsDataArrayList, transportFlotDataArrayList,
                            extractionTasksDataArrayList, requestsDataArrayList, productionTasksDataArrayList, fleetBattlesDataArrayList,
                            planetInvasionsDataArrayList, planetSiegesDataArrayList);
    }

    protected void OnDisconnected(StatusCode code) {
        // Offline there is nothing to lose, so the handler does nothing.
        if (connectionMode == EConnectionMode.Online_MultiPlayer) {
            Chat.PostSystemMessage("Disconnected by server.");
            Debug.Log("Disconnected by server");
            // A running game that had not finished is marked finished, reported to analytics and
            // handed to the game core.
            if (IsGameRunning && !IsGameFinished)
            {
                IsGameFinished = true;
                AnalyticsManager.SendEventNow(new DisconnectedEvent(code));
                GalaxyAtWarCore.MultiGamePlayerDisconnected();
            }
        }
    }

    #endregion

    public void Update() {
       switch (ConnectionMode)
        {
            case EConnectionMode.Online_MultiPlayer:
                // The online branch runs only on the master while a game has started.
                if (CurrentRoom != null && IsMasterClient && IsGameStarted)
                {
                    foreach (GalaxyAtWarPlayer player in CurrentRoom.Players.Values)
                    {
                        if (player.IsSpectator)
                        {

                            // Each spectator goes from LevelLoaded to MapSent once it is sent the
                            // state, and from MapCreated to GameStarted once it is sent the
                            // current game time.
                            if (player.readinessState == ReadinessState.LevelLoaded)
                            {
                                SendGameStateToPlayer(player.ID);
                                player.readinessState = ReadinessState.MapSent;
                            }
                            else if (player.readinessState == ReadinessState.MapCreated)
                            {
                                SendMultiMessage(player.ID, ReadinessState.MapCreated, true, "MultiGameInProgressJoined".Hash64bit(), GalaxyAtWarTimer.time);
                                player.readinessState = ReadinessState.GameStarted;
                            }
                        }
                    }
                
                    // Checked every frame until a finish is recorded.
                    if(!IsGameFinished)
                    {
                        GalaxyAtWarCore.MasterClient_ResolveGameFinish();
                    }
                }

                break;
            case EConnectionMode.Offline_SinglePlayer:
                if(!IsGameFinished)
                {
                    GalaxyAtWarCore.MasterClient_ResolveGameFinish();
                }
                break;
            default:
                break;
        }
    }

    public void ClearFilteredMethodsCache()
    {
        filteredMethodsList.Clear();
    }

    public void FlushFilteredMethods() {
        // Count is read again on each pass, so calls queued while flushing also run before the
        // list is cleared.
        for (int index = 0; index < filteredMethodsList.Count; index++) {
            filteredMethodsList[index].Invoke();
        }

        filteredMethodsList.Clear();
    }

    public void ConnectToMasterServer() {
        // Switches to online mode before connecting, using the lobby version and the active
        // profile's nick.
        connectionMode = EConnectionMode.Online_MultiPlayer;

        Connect("app-eu.exitgamescloud.com:5055"
            , "<photon-app-id>", Version.valueLobby, ProfilesManager.GetActiveProfile().Nick, null);
    }
    
    public void SetConnectionMode(EConnectionMode mode)
    {
        connectionMode = mode;
    }

    /// <summary>
    /// Starting a game sets running and started, clears finished and the winner, then reports
    /// GameStarted readiness to the master.
    /// </summary>
    public void HandleGameStarted() {
        IsGameRunning = true;
        IsGameFinished = false;
        IsGameStarted = true;
        
        WinnerId = ActorId.Invalid;

        Instance.SendReadiness(ReadinessState.GameStarted);
    }
}
