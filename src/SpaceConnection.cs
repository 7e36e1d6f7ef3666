
/// <summary>
/// Links to another planet system by id, with network-synced weight and distance; the to getter
/// caches the resolved system, looks it up again when the id changes, and returns null for id -1.
/// </summary>
public class SpaceConnection : GalaxyAtWarObject
{
	[MultiField] public int toId;
	PlanetSystem cachedTo;
	
	[MultiField] public int weight;
	[MultiField] public float distance;
	
	public SpaceConnection()
	{
		this.toId = -1;
	}
	
	public SpaceConnection(int toId, float dist, int w)
	{
		this.toId = toId;
		
		this.weight = w;
		distance = dist;
	}

	public PlanetSystem to
	{
		get {
			if ( cachedTo != null && toId == -1 )
				cachedTo = null;
			else if ( ( cachedTo == null && toId != -1 ) || ( cachedTo != null && cachedTo.Id != toId ) )
				cachedTo = GalaxyAtWarObject.GetById<PlanetSystem>( toId );
			return cachedTo;
		}
	}
}
