/*
 * Tracks what one player owns in the galaxy war (fleets, fleet groups, transports and planet
 * systems) and its command point budget. The constructor subscribes to static creation, ownership
 * and destruction events on those types, and each handler keeps an object only when its owner id
 * matches this actor. Every system or defence event reruns calcCommandPoints, which rebuilds the
 * totals from the owned systems, while fleet usage is counted up and down as fleets appear and are
 * destroyed. Dispose detaches the handlers; the events are static and keep calling this instance
 * until it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GalaxyAtWarActor
{
	/// <summary>
	/// Goes up by one when an owned fleet is added and down by one in that fleet's destroy
	/// callback, whatever the fleet type.
	/// </summary>
	int commandPointsFleetUsage = 0;
	
	public List< TransportFleet > transportFleets = new List< TransportFleet >();
	
	bool isHuman;
	bool isDefeated = false;
	ActorId id;
	Color myColor;
	
	string name;
	int playerId;
	int difficultyIndex;

	/// <summary>
	/// Sum of the owned systems' CurrentSystemClass; commandPoints adds the rules' base amount on
	/// top, and only calcCommandPoints writes either.
	/// </summary>
	int commandPointsFromPlanets = 0;
	int commandPoints = 0;
	
	/// <summary>
	/// Defence counts and their command point cost are rebuilt together by calcCommandPoints from
	/// the owned systems' flags.
	/// </summary>
	int battleStationsCount = 0;
	int battleStationsCommandPointUsage = 0;
	
	int kineticShieldsCount = 0;
	int kineticShieldsCommandPointUsage = 0;
	
	public List< FleetGroup > fleetGroups = new List< FleetGroup >();
	public List< Fleet > fleets = new List< Fleet >();
	public List< PlanetSystem > mainSystems = new List< PlanetSystem >();
	public List< PlanetSystem > allSystems = new List< PlanetSystem >();
	
	public GalaxyAtWarActor( ActorId id, bool isHuman, string name, int playerId, int difficultyIndex )
	{
		// Every actor receives every object's events, so each handler below filters by owner id;
		// Dispose must remove these same handlers one for one.
		FleetGroup.OnCreated += OnFleetGroupCreated;
		Fleet.OnCreated += OnFleetCreated;
		TransportFleet.OnCreated += OnTransportCreated;
		TransportFleet.OnAboutToDestroy += OnTransportDestroyed;
		TransportFleet.OnChangedOwnership += OnTransportChangedOwnership;
		
		PlanetSystem.OnCreated += OnSystemCreated;
		PlanetSystem.OwnershipChanged += OnSystemOwnershipChanged;

		PlanetSystem.BattleStationCreated += OnBattleStationCreated;
		PlanetSystem.BattleStationDestroyed += OnBattleStationDestroyed;
		
		PlanetSystem.KineticShieldCreated += OnKineticShieldCreated;
		PlanetSystem.KineticShieldDestroyed += OnKineticShieldDestroyed;

		this.id = id;
		this.isHuman = isHuman;
		this.name = name;
		this.difficultyIndex = difficultyIndex;
		this.playerId = playerId;
		
		if ( id == ActorId.Neutral )
			myColor = GalaxyAtWarVisualizator.Color_Neutral;
		else
			myColor = GetColor( id );
	}
	
	
	public int MyDifficultyIndex {
		get {
			return difficultyIndex;
		}
		// Setting the difficulty also replaces the name with the one AIManager gives for that
		// index, so a name passed to the constructor is lost.
		set {
			difficultyIndex = value;
			name = AIManager.GetNameForDifficultyIndex( difficultyIndex );
		}
	}
	
	public Color MyColor {
		get {
			// Checks run in order: a spectator sees each actor in its palette colour, then neutral
			// is fixed, then the local human sees itself in the friend colour while others keep
			// theirs.
			if( GalaxyAtWarClient.IsSpectator )
			{
				return this.RealColor;
			}

			if( this.ID == ActorId.Neutral )
			{
				return GalaxyAtWarVisualizator.Color_Neutral;
			}
			
			if ( GalaxyAtWarClient.LocalHumanActorID == ID )
			{
				return GalaxyAtWarVisualizator.Color_Friend;
			}
			else
			{
				return myColor;
			}
		}
	}

	Color RealColor {
		get {
			return myColor;
		}
	}
	
	public int CommandPoints {
		get {
			return commandPoints;
		}
	}

	public int CommandPointsProvidedByPlanets {

		get {
			return commandPointsFromPlanets;
		}
	}
	
	public int CommandPointsUsage {
		get {
			// Example: 4 fleets, 2 battle stations at cost 2 and 1 shield at cost 1 give 4 + 4 + 1
			// = 9.
			return commandPointsFleetUsage + battleStationsCommandPointUsage + kineticShieldsCommandPointUsage;
		}
	}
	
	public int CommandPointsFleetUsage {
		get {
			return commandPointsFleetUsage;
		}
	}
	
	public int GetCommandPointsFleetUsageByType (EFleetType type)
	{
		// Multiplies the type's per-fleet cost by the number of owned fleets of that type, e.g.
		// cost 3 and two fleets give 6, unlike CommandPointsFleetUsage, which adds one per fleet.
		var fleetsByType = from p  in fleets where p.FleetType == type select p;
		return GalaxyAtWarRules.GetCommandPointsCost( type ) * fleetsByType.Count();
	}
	
	public int CommandPointsUsedByDefences {
		get {
			return this.battleStationsCommandPointUsage + kineticShieldsCommandPointUsage;
		}
	}
	
	public int CommandPointsUsedByBattleStations {
		get {
			return this.battleStationsCommandPointUsage;
		}
	}
	
	public int CommandPointsUsedByKineticShields {
		get {
			return this.kineticShieldsCommandPointUsage;
		}
	}
	
	public int FleetCount {
		get {
			return fleets.Count;
		}
	}
	
	public int DefenceCount {
		get {
			return battleStationsCount + kineticShieldsCount;
		}
	}
	
	public float CommandPointsEfficiency {
		get {
			// The free points passed in go negative when usage exceeds CommandPoints.
			return GalaxyAtWarRules.CalculateCommandPoints( CommandPoints - CommandPointsUsage );
		}
	}
	
	public bool IsHuman {
		get {
			return isHuman;
		}
	}

	public bool IsDefeated {
		get
		{
			return isDefeated;
		}
		set
		{
			isDefeated = value;
		}
	}
	
	public ActorId ID {
		get {
			return id;
		}
	}
	
	public int PlayerId {
		get {
			return playerId;
		}
		set {
			playerId = value;
		}
	}
	
	public string Name {
		get {
			return name;
		}
	}

	public static Color GetColor( ActorId id )
	{
		// Each player and AI id has a fixed colour, AIPlayer_1 takes the shared foe colour, and
		// any other id, Neutral included, gets white.
		switch( id )
		{
		case ActorId.Player_1:
			return new Color( 1.0f, 0.45490196078431372549019607843137f, 0.0f );
		case ActorId.Player_2:
			return new Color( 0.011764705882352941176470588235294f, 0.8117647058823529411764705882353f, 0.0f );
		case ActorId.Player_3:
			return new Color( 0.10980392156862745098039215686275f, 0.69019607843137254901960784313725f, 0.55686274509803921568627450980392f );
		case ActorId.Player_4:
			return new Color( 0.92941176470588235294117647058824f, 1.0f, 0.011764705882352941176470588235294f );
		case ActorId.AIPlayer_1:
			return GalaxyAtWarVisualizator.Color_Foe;
		case ActorId.AIPlayer_2:
			return new Color( 0.60784313725490196078431372549020f, 0.0f, 0.21176470588235294117647058823529f );
		case ActorId.AIPlayer_3:
			return new Color( 0.33333333333333333333333333333333f, 0.39215686274509803921568627450980f, 0.00000000000000000000000000000f );
		case ActorId.AIPlayer_4:
			return new Color( 0.60784313725490196078431372549020f, 0.70980392156862745098039215686275f, 0.6745098039215686274509803921568627f );
		case ActorId.AIPlayer_5:
			return new Color( 0.54901960784313725490196078431373f, 0.21176470588235294117647058823529f, 1.00000000000000000000000000000f );
		default:
			return Color.white;
		}
	}

	public void Dispose()
	{
		FleetGroup.OnCreated -= OnFleetGroupCreated;
		Fleet.OnCreated -= OnFleetCreated;
		TransportFleet.OnCreated -= OnTransportCreated;
		TransportFleet.OnAboutToDestroy -= OnTransportDestroyed;
		TransportFleet.OnChangedOwnership -= OnTransportChangedOwnership;
		
		PlanetSystem.OnCreated -= OnSystemCreated;
		PlanetSystem.OwnershipChanged -= OnSystemOwnershipChanged;
		
		PlanetSystem.BattleStationCreated -= OnBattleStationCreated;
		PlanetSystem.BattleStationDestroyed -= OnBattleStationDestroyed;
		
		PlanetSystem.KineticShieldCreated -= OnKineticShieldCreated;
		PlanetSystem.KineticShieldDestroyed -= OnKineticShieldDestroyed;
	}
	
	void OnFleetGroupCreated ( FleetGroup fleet )
	{
		// If the owning actor does not exist yet, the group is logged and ignored, and this actor
		// never adds it.
		var owner = GalaxyAtWarClient.Instance.GetActorById( fleet.OwnerId );
		if ( owner == null )
		{
			Debug.LogError( "Fleet created too early! Player does not exist yet!" );
			return;
		}
		
		if ( this.fleetGroups.Contains( fleet ) && fleet.OwnerId != owner.ID )
			this.fleetGroups.Remove( fleet );
		else if ( this.ID == fleet.OwnerId )
		{
			// The destroy callback is registered only for groups this actor owns and removes the
			// group from the list.
			fleet.onDestroyed += () => {
				this.fleetGroups.Remove( fleet );
			};
			this.fleetGroups.Add( fleet );
		}
	}
	
	void OnFleetCreated( Fleet fleet )
	{
		var owner = GalaxyAtWarClient.Instance.GetActorById( fleet.OwnerId );
		if ( owner == null )
		{
			Debug.LogError( "Fleet created too early! Player does not exist yet!" );
			return;
		}
		
		if ( this.fleets.Contains( fleet ) && fleet.OwnerId != owner.ID )
		{
			MCDebug.Logger.LogError( "Trying to create fleet that already exists!" );
			this.fleets.Remove( fleet );
		}
		else if ( this.ID == fleet.OwnerId )
		{
			// On destruction every entry equal to the fleet is removed and usage drops by one,
			// balancing the increment below.
			fleet.onDestroyed += () => {
				this.fleets.RemoveAll( ( Fleet f ) => { return f == fleet; } );
				commandPointsFleetUsage--;
			};
			this.fleets.Add( fleet );
			this.commandPointsFleetUsage++;
		}
	}
	
	void OnSystemCreated( PlanetSystem system )
	{
		if ( system.OwnerId == ID )
			allSystems.Add( system );
		// The class-change hook is added for every system, whatever its owner; the rebuild still
		// counts only the systems in allSystems.
		system.systemClassChanged += calcCommandPoints;
		
		calcCommandPoints();
	}
	
	void OnSystemOwnershipChanged( PlanetSystem system, ActorId actorId )
	{
		// If the passed id is this actor's, every entry of the system is dropped; otherwise the
		// system is added if its current owner is this actor. Totals are rebuilt in all cases.
		if ( actorId == ID )
			allSystems.RemoveAll( ( PlanetSystem s ) => { return s == system; } );
		else if ( actorId != ID && system.OwnerId == ID )
			allSystems.Add( system );
		
		calcCommandPoints();
	}
	
	void OnTransportCreated( TransportFleet fleet )
	{
		// Only transports owned at creation are added; later owner changes go through
		// OnTransportChangedOwnership.
		if( fleet.OwnerId == ID )
			this.transportFleets.Add( fleet );
	}
	
	void OnTransportDestroyed ( TransportFleet fleet ) 
	{
		if ( fleet.OwnerId == ID )
			this.transportFleets.RemoveWhere( ( TransportFleet f ) => { return f == fleet; } );
	}
	
	void OnTransportChangedOwnership ( TransportFleet fleet, ActorId newOwner )
	{
		// The actor named as new owner adds the fleet, and the actor still set as the fleet's
		// owner removes it.
		if ( newOwner == ID )
			this.transportFleets.Add( fleet );
		else if ( fleet.OwnerId == ID )
			this.transportFleets.RemoveWhere( ( TransportFleet f ) => { return f == fleet; } );
	}

	void OnBattleStationCreated( PlanetSystem system )
	{
		// Defence events are not filtered by owner; the full rebuild counts only this actor's
		// systems anyway.
		calcCommandPoints();
	}
	
	void OnBattleStationDestroyed( PlanetSystem system )
	{
		calcCommandPoints();
	}
	
	void OnKineticShieldCreated( PlanetSystem system )
	{
		calcCommandPoints();
	}
	
	void OnKineticShieldDestroyed( PlanetSystem system )
	{
		calcCommandPoints();
	}

	/// <summary>
	/// Example: owned systems of class 2 and 3, one with a battle station, give
	/// commandPointsFromPlanets 5, commandPoints base + 5 and battle station usage 1 × its cost.
	/// </summary>
	void calcCommandPoints ()
	{
		int baseCommandPoints = GalaxyAtWarRules.ActorBaseCommandPoints;
		int systemCommandPoints = 0;
		int battleStationCount = 0;
		int kineticShieldCount = 0;

		foreach ( var system in allSystems )
		{
			systemCommandPoints += system.CurrentSystemClass;

			if( system.hasKineticShield )
			{
				kineticShieldCount++;
			}

			if( system.hasBattleStation )
			{
				battleStationCount++;
			}
		}

		this.commandPointsFromPlanets = systemCommandPoints;
		this.commandPoints = baseCommandPoints + systemCommandPoints;
		this.battleStationsCount = battleStationCount;
		this.kineticShieldsCount = kineticShieldCount;

		this.battleStationsCommandPointUsage = this.battleStationsCount * GalaxyAtWarRules.GetCommandPointsCost( ProductionTask.ProductionType.ConstructBattleStation );
		this.kineticShieldsCommandPointUsage = this.kineticShieldsCount * GalaxyAtWarRules.GetCommandPointsCost( ProductionTask.ProductionType.ConstructKineticShield );
	}
	
	public bool HasAvailableSupplies ( int supplies )
	{
		// Only fleet usage is subtracted, not defences: with commandPoints 12 and 9 fleets, 3
		// passes and 4 fails.
		return supplies <= commandPoints - commandPointsFleetUsage;
	}
	
	/// <summary>
	/// Each of these network-exported methods passes its arguments unchanged to the matching Fleet
	/// factory, so the caller sets the fleet id.
	/// </summary>
	[NetExport]
	public static void MultiCreateBattleFleet( int fleetId, string name, int rank, ActorId playerID )
	{
		Fleet.CreateBattleFleet( fleetId, name, rank, playerID );
	}
	
	[NetExport]
	public static void MultiCreateInvasionFleet( int fleetId, string name, int rank, ActorId playerID )
	{
		Fleet.CreateInvasionFleet( fleetId, name, rank, playerID );
	}
	
	[NetExport]
	public static void MultiCreateSiegeFleet( int fleetId, string name, int rank, ActorId playerID )
	{
		Fleet.CreateSiegeFleet( fleetId, name, rank, playerID );
	}
}
