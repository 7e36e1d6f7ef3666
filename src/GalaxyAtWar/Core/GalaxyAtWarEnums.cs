public enum ActorId
{
    Invalid = -2,
    Neutral = -1,
    Player_1 = 0,
    Player_2,
    Player_3,
    Player_4,
    AIPlayer_1,
    AIPlayer_2,
    AIPlayer_3,
    AIPlayer_4,
    AIPlayer_5
}

public enum EFleetType
{
    Battle,
    Invasion,
    Siege
}

// Numbered as MapStorage.ReadMapContents reads the yEd node shapes.
public enum PlanetSystemType
{
    Shipyard = 0,   // triangle, trapezoid2, diamond
    RepairYard = 1, // octagon
    Resources = 2,  // ellipse
    Nothing = 3     // any other shape
}
