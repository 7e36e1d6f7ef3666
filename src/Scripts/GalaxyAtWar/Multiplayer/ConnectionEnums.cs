public enum EConnectionMode
{
    Offline_SinglePlayer,
    Online_MultiPlayer
}

// Ordered: messages are filtered by comparing a level with the player's state.
public enum ReadinessState
{
    None,
    LevelLoaded,
    MapSent,
    MapCreated,
    GameStarted
}

// Room custom properties, keyed by name; the whole list is shown in the lobby.
public enum ERoomProperties
{
    isGameRunning,
    isGameStarted,
    isGameFinished,
    winnerId,
    mapName,
    mapDesc,
    mapPlayerCount,
    aiPlayersCount,
    readableName,
    version,
    roomPassword,
    ownerSessionsCount,
    ownerVictoriesCount,
    ownerDefeatsCount
}

// Player custom properties, keyed by name.
public enum EPlayerProperties
{
    IsSpectator,
    IsReadyToStart,
    Rating,
    SpeedIndex
}
