using ExitGames.Client.Photon.LoadBalancing;

public class GalaxyAtWarPlayer : Player
{
    public ReadinessState readinessState;

    public GalaxyAtWarPlayer(string name, int actorNr, bool isLocal)
        : base(name, actorNr, isLocal)
    {
    }

    public GalaxyAtWarActor Actor { get; set; }

    public bool IsSpectator
    {
        get { return GetProperty<bool>(EPlayerProperties.IsSpectator); }
    }

    public bool IsReadyToStart
    {
        get { return GetProperty<bool>(EPlayerProperties.IsReadyToStart); }
    }

    public T GetProperty<T>(EPlayerProperties property)
    {
        return RoomExtensions.GetValue<T>(CustomProperties, property.ToString());
    }

    // Local only: the callers broadcast the change to every client themselves.
    public void SetProperty(EPlayerProperties property, int value)
    {
        CacheProperties(Utilities.PHash(property.ToString(), value));
    }
}
