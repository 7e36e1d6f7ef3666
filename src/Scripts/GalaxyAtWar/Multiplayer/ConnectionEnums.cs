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
