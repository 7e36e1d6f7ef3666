/*
 * A transport fleet carries a resource load between planet systems one hop at a time. It is set up
 * by CreateTransportFleet or retargeted by ChangeTransportFleetOwnerAndDestination. Each Tick adds
 * to travelProgress, and on the master client, once progress reaches the hop distance, it checks
 * the waypoint system and broadcasts one of three messages: destroyed, arrived, or start the next
 * hop. The NetExport handlers apply that outcome by deleting the object or loading the next hop's
 * values. Instance events report movement, waypoint changes, arrival and destruction, and static
 * events report creation, pending destruction and ownership changes.
 */
using System;
using UnityEngine;

public class TransportFleet : GalaxyAtWarObject
{
	public event Action onDestroyed;
	public event Action onMovementStarted;
	public event Action onDestinationReached;
	public event Action onWaypointChanged;
	
	public static event Action< TransportFleet > OnCreated;
	public static event Action< TransportFleet > OnAboutToDestroy;
	public static event Action< TransportFleet, ActorId > OnChangedOwnership;
	
	/// <summary>
	/// The system the current hop started from; MultiTransportStartTravelToNextWaypoint sets it to
	/// the waypoint that was just reached.
	/// </summary>
	[MultiField] public int systemId;
	
	/// <summary>
	/// The system at the end of the current hop; Tick checks this system when travelProgress
	/// reaches travelDistance.
	/// </summary>
	[MultiField] public int nextWaypointId;
	
	[MultiField] public int destinationId;
	[MultiField] public float travelDistance;
	[MultiField] public float travelSpeedMultiplier;
	[MultiField] public float travelSpeedConnectionBonus;
	/// <summary>
	/// Uses the same units as travelDistance and is reset to 0 at the start of every hop and on an
	/// ownership change.
	/// </summary>
	[MultiField] public float travelProgress;
	
	[MultiField] ActorId ownerId;
	
	[MultiField] int resourceLoad;
	
	/// <summary>
	/// Passed to every LogisticsManager loss or delivery call;
	/// MultiTransportFleetResourcesNotNeededAnymore sets it to -1.
	/// </summary>
	[MultiField] int resourceRequestId;
	
	/// <summary>
	/// Not synchronised; the owner getter rebuilds it from ownerId.
	/// </summary>
	GalaxyAtWarActor cachedOwner;
	
	public TransportFleet()
	{
	}
	
	TransportFleet( int systemId, int nextWaypointId, int destinationId, ActorId ownerId )
	{
		this.systemId = systemId;
		this.destinationId = destinationId;
		this.nextWaypointId = nextWaypointId;
		this.ownerId = ownerId;
	}
	
	public GalaxyAtWarActor owner
	{
		get {
			// Clears the cache when ownerId is Invalid, and looks the actor up again when the
			// cache is empty or its ID no longer matches ownerId. This lets an ownership change be
			// picked up on the next read. The getter returns null while ownerId is Invalid.
			if ( cachedOwner != null && ownerId == ActorId.Invalid )
				cachedOwner = null;
			else if ( ( ownerId != ActorId.Invalid && cachedOwner == null ) || ( cachedOwner != null && ownerId != cachedOwner.ID ) )
				cachedOwner = GalaxyAtWarClient.Instance.GetActorById( ownerId );
			return cachedOwner;
		}
	}

	public override void OnDeserializationComplete ()
	{
		base.OnDeserializationComplete ();
		// Raises OnCreated for objects filled from serialized data, the same notification
		// CreateTransportFleet raises.
		if ( OnCreated != null )
			OnCreated.Invoke( this );
	}
	
	public ActorId OwnerId
	{
		get {
			return ownerId;
		}
	}
	
	public float TravelProgress
	{
		get {
			// Fraction of the current hop, for example 3 / 12 = 0.25. It can exceed 1 because Tick
			// adds progress before checking arrival. A travelDistance of 0 gives Infinity or NaN
			// under float division.
			return travelProgress / travelDistance;
		}
	}

	public int ResourceLoad {
		get {
			return resourceLoad;
		}
	}
	
	
	public int SystemId {
		get {
			return systemId;
		}
	}
	
	public int NextWaypointId {
		get {
			return nextWaypointId;
		}
	}
	
	public int DestinationId {
		get {
			return destinationId;
		}
	}
	
	public static TransportFleet CreateTransportFleet( ActorId ownerId, int fleetId, int systemId, int nextWaypointId, float distance, float speedMultiplier, float travelSpeedConnectionBonus, int destinationId, int resourceLoad, int extractionTaskId, int resourceRequestId )
	{
		var fleet = new TransportFleet( systemId, nextWaypointId, destinationId, ownerId );
		fleet.travelDistance = distance;
		fleet.travelSpeedMultiplier = speedMultiplier;
		fleet.travelSpeedConnectionBonus = travelSpeedConnectionBonus;
		
		fleet.Id = fleetId;
		fleet.resourceLoad = resourceLoad;
		fleet.resourceRequestId = resourceRequestId;
		
		// OnCreated fires before onMovementStarted. The fleet is brand new, so onMovementStarted
		// only has listeners if an OnCreated handler subscribed to it.
		if ( OnCreated != null )
			OnCreated( fleet );
		
		GalaxyAtWarAnalytics.GetForActor( ownerId ).CreatedTransportFleets++;
		
		if ( fleet.onMovementStarted != null )
			fleet.onMovementStarted();
		
		return fleet;
	}
	
	public static void ChangeTransportFleetOwnerAndDestination( ActorId ownerId, int fleetId, int systemId, int nextWaypointId, float distance, float speedMultiplier, float travelSpeedConnectionBonus, int destinationId, int resourceRequestId )
	{
		var fleet = GalaxyAtWarObject.GetById< TransportFleet >( fleetId );
		
		// Raised before any field is written, so handlers still read the previous owner through
		// fleet.OwnerId and get the new owner as the argument.
		if ( OnChangedOwnership != null )
			OnChangedOwnership( fleet, ownerId );
		
		fleet.travelDistance = distance;
		fleet.systemId = systemId;
		fleet.travelProgress = 0f;
		fleet.nextWaypointId = nextWaypointId;
		fleet.destinationId = destinationId;
		fleet.travelSpeedMultiplier = speedMultiplier;
		fleet.travelSpeedConnectionBonus = travelSpeedConnectionBonus;
		fleet.ownerId = ownerId;
		fleet.resourceRequestId = resourceRequestId;
		
		// The new owner's created-fleet count goes up here as if a fleet had been created.
		GalaxyAtWarAnalytics.GetForActor( ownerId ).CreatedTransportFleets++;
		
		if ( fleet.onMovementStarted != null )
			fleet.onMovementStarted();
	}

	protected override void Tick ()
	{
		base.Tick ();
		// Example: deltaTime 0.5 × rule speed 2 × multiplier 1 × connection bonus 1.5 × efficiency
		// 1 adds 1.5. This runs on every client, but only the master client resolves arrival.
		travelProgress += GalaxyAtWarTimer.deltaTime * GalaxyAtWarRules.TransportFleetSpeed * travelSpeedMultiplier * travelSpeedConnectionBonus * this.owner.CommandPointsEfficiency;
		
		if ( GalaxyAtWarClient.IsMasterClient && travelProgress >= travelDistance )
		{
			PlanetSystem destSystem = GalaxyAtWarObject.GetById<PlanetSystem>(nextWaypointId);
			
			if ( !PlanetSystem.IsSystemSafeForActor( destSystem, ownerId, SafetyFlags.AvoidSystemEvents ) )
			{
				// The resources are reported lost before the attacker is chosen.
				LogisticsManager.HandleResourcesLostInSpace( resourceRequestId, Id, resourceLoad, destSystem.Id );
				ActorId attackerId = ActorId.Invalid;
				
				// Someone is attacking this system (and it's not us) -> destroy this TransportFleet
				if ( destSystem.battle != null )
				{
					foreach ( var actorId in destSystem.battle.playersInBattle )
					{
						if ( actorId != ownerId )
						{
							attackerId = actorId;
							break;
						}
					}
				}
				else
				{
					// We are attacking now
					attackerId = destSystem.OwnerId;
				}
				
				GalaxyAtWarClient.Instance.BroadcastMultiMessage( Utilities.Hash64bit( "MultiTransportDestroyed" ), new object[] { Id, attackerId } );
			}
			else if ( !PlanetSystem.IsSystemSafeForActor( destSystem, ownerId, SafetyFlags.AvoidFleets ) )
			{
				LogisticsManager.HandleResourcesLostInSpace( resourceRequestId, Id, resourceLoad, destSystem.Id );
				ActorId attackerId = ActorId.Invalid;
				
				foreach ( var actorId in destSystem.fleetGroups.Keys )
				{
					if ( actorId != ownerId )
					{
						attackerId = actorId;
						break;
					}
				}
				
				// A foreign player may capture this TransportFleet, otherwise it is destroyed
				if ( attackerId == ActorId.Neutral || attackerId == ActorId.Invalid || !LogisticsManager.TryToAcquireTransportFleetByActor( attackerId, destSystem.Id, Id ) )
				{
					GalaxyAtWarClient.Instance.BroadcastMultiMessage( Utilities.Hash64bit( "MultiTransportDestroyed" ), new object[] { Id, attackerId } );
				}
			}
			else 
			{
				bool avoidForeignFleets = true;
				bool avoidOwnFleets = false;
				bool avoidSurveyors = true;

				// The fixed booleans give AvoidSystemEvents | AvoidFleets | AvoidSurveyors. These
				// flags are used only for route finding below.
				SafetyFlags avoidFlags = SafetyFlags.AvoidSystemEvents;
				
				if ( avoidForeignFleets )
					avoidFlags = avoidFlags | SafetyFlags.AvoidFleets;
				
				if ( avoidOwnFleets )
					avoidFlags = avoidFlags | SafetyFlags.AvoidMoving;
				
				if ( avoidSurveyors )
					avoidFlags = avoidFlags | SafetyFlags.AvoidSurveyors;

				bool destroyed = false;
				ActorId attacker = ActorId.Invalid;

				// There is no break, so attacker ends up as the last foreign key whose group has
				// at least one fleet; empty groups are ignored.
				foreach ( var pair in destSystem.fleetGroups )
				{
					if ( pair.Key != ownerId && pair.Value.Fleets.Length > 0 )
					{
						destroyed = true;
						attacker = pair.Key;
					}
				}

				if ( !destroyed && destSystem.OwnerId != ownerId )
				{
					// A foreign or unowned system with a battle station or kinetic shield destroys
					// the fleet. attacker stays Invalid, so no one is credited with the kill.
					if ( destSystem.hasBattleStation || destSystem.hasKineticShield )
						destroyed = true;
				}

				if ( destroyed )
				{
					LogisticsManager.HandleResourcesLostInSpace( resourceRequestId, Id, resourceLoad, destSystem.Id );
					
					GalaxyAtWarClient.Instance.BroadcastMultiMessage( Utilities.Hash64bit( "MultiTransportDestroyed" ), new object[] { Id, attacker } );
				}
				else if ( destSystem.Id == destinationId )
				{
					LogisticsManager.HandleResourcesDelivered( resourceRequestId, Id, resourceLoad, true );
				
					if ( onDestinationReached != null )
						onDestinationReached();
					// Cleared after firing so the arrival callback runs at most once.
					onDestinationReached = null;

					GalaxyAtWarClient.Instance.BroadcastMultiMessage( Utilities.Hash64bit( "MultiTransportArrivedToDestinationSystem" ), new object[] { Id, destinationId } );
				}
				else
				{
					int[] path;
					float pathCost;
				
					// Routes from the reached system, and path[1] becomes the next hop.
					if ( LogisticsManager.FindPathBetween ( destSystem.Id, destinationId, ownerId, avoidFlags, false, out path, out pathCost ) )
					{
						var nextStep = GalaxyAtWarObject.GetById< PlanetSystem >( path[ 1 ] );
						float nextStepTravelSpeedMultiplier = destSystem.GetConnectionSpeed( nextStep );
						float nextStepTravelSpeedBonus = destSystem.GetDistanceTo( nextStep );
						float nextStepSpeedBonus = destSystem.GetSpeedBonusForOwnershipTo(nextStep, this.OwnerId);
						
						// The payload order puts the connection speed, ownership bonus and the
						// value from GetDistanceTo into the handler's travelSpeedMultiplier,
						// connectionBonus and distance parameters.
						GalaxyAtWarClient.Instance.BroadcastMultiMessage( Utilities.Hash64bit( "MultiTransportStartTravelToNextWaypoint" ), new object[] { Id, path[ 1 ], nextStepTravelSpeedMultiplier, nextStepSpeedBonus, nextStepTravelSpeedBonus } );
					}
					else
					{
						LogisticsManager.HandleResourcesLostInSpace( resourceRequestId, Id, resourceLoad, destSystem.Id );
						
						// If no route exists, the fleet is destroyed with no attacker.
						GalaxyAtWarClient.Instance.BroadcastMultiMessage( Utilities.Hash64bit( "MultiTransportDestroyed" ), new object[] { Id, ActorId.Invalid } );
					}
				}
			}
		}
	}
	
	[NetExport]
	public static void MultiTransportDestroyed( int id, ActorId attackerId )
	{
		var fleet = GalaxyAtWarObject.GetById< TransportFleet >( id );
		// OnAboutToDestroy runs before deletion, while the fleet is still registered. onDestroyed
		// runs afterwards and is then cleared.
		if ( OnAboutToDestroy != null )
			OnAboutToDestroy( fleet );
		GalaxyAtWarObject.DeleteById< TransportFleet >( id );
		
		if ( fleet.onDestroyed != null )
			fleet.onDestroyed();
		fleet.onDestroyed = null;
		
		GalaxyAtWarAnalytics.GetForActor( fleet.OwnerId ).LostTransportFleets++;
		// Kill credit is given only when an attacker was identified.
		if ( attackerId != ActorId.Invalid )
			GalaxyAtWarAnalytics.GetForActor( attackerId ).DestroyedTransportFleets++;
	}
	
	[NetExport]
	public static void MultiTransportArrivedToDestinationSystem( int id, int systemId )
	{
		var fleet = GalaxyAtWarObject.GetById< TransportFleet >( id );
		// Arrival reuses onDestroyed, fired before deletion. The master client already fired
		// onDestinationReached in Tick.
		if ( fleet.onDestroyed != null )
			fleet.onDestroyed();
		fleet.onDestroyed = null;
		
		GalaxyAtWarObject.DeleteById< TransportFleet >( id );
	}
	
	[NetExport]
	public static void MultiTransportStartTravelToNextWaypoint( int id, int nextWaypointId, float travelSpeedMultiplier, float connectionBonus, float distance  )
	{
		var fleet = GalaxyAtWarObject.GetById< TransportFleet >( id );
		// The waypoint just reached becomes the hop's starting system.
		fleet.systemId = fleet.nextWaypointId;
		fleet.nextWaypointId = nextWaypointId;
		fleet.travelDistance = distance;
		fleet.travelProgress = 0f;
		fleet.travelSpeedMultiplier = travelSpeedMultiplier;
		fleet.travelSpeedConnectionBonus = connectionBonus;
		
		if ( fleet.onWaypointChanged != null )
			fleet.onWaypointChanged();
	}
	
	[NetExport]
	public static void MultiTransportFleetResourcesNotNeededAnymore( int id )
	{
		var fleet = GalaxyAtWarObject.GetById< TransportFleet >( id );
		// -1 is the marker; later loss or delivery calls in Tick pass it on unchanged.
		fleet.resourceRequestId = -1;
		
	}
}
