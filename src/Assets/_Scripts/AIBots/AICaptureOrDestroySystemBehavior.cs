/*
 * Runs a bot mission as a loop of three states: wait a random time, spawn or regroup a fleet group
 * and send it to a target system, then start a siege or invasion there and hold until the system
 * has no battle, invasion or siege. Think advances the state machine with the time since
 * actionTimestamp, and each state method switches to the next one itself. The fleet ids in
 * dataSet.fleets and targetSystem carry over between loops. A surviving group is therefore reused,
 * and it is re-targeted only when its target is unset or already owned by the bot.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class AICaptureOrDestroySystemBehavior : AIMissionBehavior
{
    /// <summary>
    /// Starts in state_Wait; its EnterState, ExitState and TimeInState flags are read inside each
    /// state method to tell the first update of a state from later ones.
    /// </summary>
    StateMachine stateMachine;

    /// <summary>
    /// Kept across states: state_spawnAndMove compares the group's system with it, and
    /// state_invasionOrSiege polls it until the fighting there ends.
    /// </summary>
    PlanetSystem targetSystem;

    /// <summary>
    /// Drawn once on each entry to state_Wait and compared with TimeInState.
    /// </summary>
    int currentIdleDuration;

    enum DebugState
    {
        Waiting,
        Moving,
        Attacking
    }
    /// <summary>
    /// Only read by OnGUI; it does not steer the behavior.
    /// </summary>
    DebugState _state;

    public override bool Initialize( AIBotBase bot )
    {
        if( !base.Initialize( bot ) )
            return false;

        // Every mission begins idle, so the first spawn comes only after one random wait.
        stateMachine = new StateMachine( state_Wait );
        return true;
    }

    public override void Think()
    {
        base.Think();
        // The state machine is fed the time elapsed since actionTimestamp rather than the raw game
        // clock.
        stateMachine.Update( GalaxyAtWarTimer.time - actionTimestamp );
    }

    void state_Wait()
    {
        if( stateMachine.EnterState )
        {
            _state = DebugState.Waiting;
            // Random.Range with int arguments excludes the max, so min 5 and max 10 give a wait of
            // 5 to 9.
            currentIdleDuration = UnityEngine.Random.Range( dataSet.duration.min, dataSet.duration.max );            
        }

        // Strictly greater, so the switch happens on the first update after the drawn duration has
        // passed.
        if( stateMachine.TimeInState > currentIdleDuration )
        {
            stateMachine.SwitchState( state_spawnAndMove );
        }
    }

    void state_spawnAndMove(  )
    {
        // While ExitState is set the method returns at once, so no order is issued during a
        // switch.
        if( stateMachine.ExitState )
            return;
        // Spawning or regrouping and the first move order run once per entry; the code after this
        // block runs on every update in this state.
        if( stateMachine.EnterState )
        {
            PlanetSystem homeSystem = null;
            if( dataSet.fleets.Count == 0 )
            {
                // With stopOnFleetsLost, once any fleet has ever been spawned, losing them all
                // keeps the mission cycling through waits without respawning.
                if( definition.stopOnFleetsLost && dataSet.maxFleetsEverSpawnedCount > 0 )
                {
                    stateMachine.SwitchState( state_Wait );
                    return;
                }

                // Spawn candidates are the bot's own systems that have no battle and that the
                // player can't see.
                var systemQuery = from sys in botRef.actorRef.allSystems where sys.battle == null && AIInterface.IsSystemVisibleToPlayer( sys ) == false select sys;

                if( systemQuery.Count() == 0 )
                {
                    MCDebug.Logger.LogWarning<AI>( "AICaptureOrDestroySystemBehavior: Cannot find suitable system for spawn. Continuing..." );
                    stateMachine.SwitchState( state_Wait );
                    return;
                }

                // Count() and ElementAt each run the query again; a random index from 0 to
                // Count()-1 picks one system.
                homeSystem = systemQuery.ElementAt( UnityEngine.Random.Range( 0, systemQuery.Count() ) );
                targetSystem = null;

                // The target is chosen before spawning, so with no valid target nothing is
                // spawned; PickTargetSystem has already switched to state_Wait.
                if( !PickTargetSystem( homeSystem ) )
                    return;

                for( int i = 0; i < definition.fleets.Count; i++ )
                {
                    // Fleets that fail to spawn (null) are left out, so dataSet.fleets can hold
                    // fewer ids than definition.fleets has entries.
                    Fleet f = SpawnFleetAtSystem( homeSystem, definition.fleets[i] );
                    if( f != null )
                        dataSet.fleets.Add( f.Id );
                }
            }
            else
            {
                foreach( int fleetId in dataSet.fleets )
                {
                    var fleet = GalaxyAtWarObject.GetById<Fleet>( fleetId );
                    // A fleet with no home system (-1) sends the whole group back to waiting
                    // instead of moving it.
                    if( fleet.myFleetGroup.homeSystemId == -1 )
                    {
                        stateMachine.SwitchState( state_Wait );
                        return;
                    }

                    // All fleets must share one home system; on a mismatch the ids are dropped, so
                    // the next entry takes the spawn path.
                    if( homeSystem != null && fleet.myFleetGroup.homeSystem != homeSystem )
                    {
                        dataSet.fleets.Clear();
                        stateMachine.SwitchState( state_Wait );
                        MCDebug.Logger.LogWarning<AI>( "[Bot " + botRef.actorId + "] AttackSystem behavior: my fleets are in different system! Forgetting fleets." );
                        return;
                    }

                    homeSystem = fleet.myFleetGroup.homeSystem;
                }

                // An existing target is kept unless it is unset or already owned by the bot; if a
                // new pick fails, PickTargetSystem has already switched to waiting.
                if( ( targetSystem == null || targetSystem.OwnerId == botRef.actorId ) && !PickTargetSystem( homeSystem ) )
                    return;
            }

            // When the group already sits at the target no move is ordered; the per-update code
            // below then starts the attack.
            if( homeSystem != targetSystem )
            {
                int[] path;
                float metric;
                // If no path is found, the fleets are kept but the state goes back to waiting.
                if( LogisticsManager.FindPathBetween( homeSystem.Id, targetSystem.Id, this.botRef.actorId, SafetyFlags.AvoidNothing, false, out path, out metric ) )
                {
                    _state = DebugState.Moving;
                    FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem( botRef.actorId, homeSystem.Id, targetSystem.Id, new ArrayList( dataSet.fleets ), new ArrayList( path ) );
                    MCDebug.Logger.LogInfo<AI>( "[Bot " + botRef.actorId + "] AttackSystem behavior: fleets moving from system " + homeSystem.name + " to system " + targetSystem.name + "." );
                }
                else
                {
                    stateMachine.SwitchState( state_Wait );
                    MCDebug.Logger.LogInfo<AI>( "[Bot " + botRef.actorId + "] AttackSystem behavior: path could not be found from system " + homeSystem.name + " to system " + targetSystem.name + "." );
                }
            }
        }

        // Rebuilt on every update; fleets with no home system are skipped, so fleetGroupHomeCheck
        // stays null while none of the group is docked.
        var invasionFleets = new List<Fleet>();
        var siegeFleets = new List<Fleet>();
        PlanetSystem fleetGroupHomeCheck = null;
        foreach( int fleetId in dataSet.fleets )
        {
            var fleet = GalaxyAtWarObject.GetById<Fleet>( fleetId );
            if( fleet.myFleetGroup.homeSystemId != -1 )
            {
                if( fleetGroupHomeCheck != null && fleet.myFleetGroup.homeSystem != fleetGroupHomeCheck )
                {
                    dataSet.fleets.Clear();
                    stateMachine.SwitchState( state_Wait );
                    MCDebug.Logger.LogWarning<AI>( "[Bot " + botRef.actorId + "] AttackSystem behavior: my fleets are in different system! Forgetting fleets." );
                    return;
                }

                if( fleet.FleetType == EFleetType.Invasion )
                    invasionFleets.Add( fleet );
                if( fleet.FleetType == EFleetType.Siege )
                    siegeFleets.Add( fleet );
                
                fleetGroupHomeCheck = fleet.myFleetGroup.homeSystem;
            }
        }

        if( fleetGroupHomeCheck == targetSystem )
        {
            //Check if there is enemy in the system.
            if( fleetGroupHomeCheck.battle == null && fleetGroupHomeCheck.invasion == null && fleetGroupHomeCheck.siege == null && fleetGroupHomeCheck.OwnerId != botRef.actorId )
            {
                // Integer division: 3 invasion fleets against 4 armies give a score of 3 - 4/2 =
                // 1.
                int invasionScore = invasionFleets.Count - fleetGroupHomeCheck.armies.Count / 2;

                // Siege is chosen when a roll in [0, score + siege count) reaches the score: with
                // score 1 and 2 siege fleets, Random.Range(0, 3) gives 0, 1 or 2, so siege wins
                // two times in three. Otherwise the invasion fleets invade, and with neither type
                // present the ids are dropped.
                if( siegeFleets.Count > 0 && UnityEngine.Random.Range( 0, invasionScore + siegeFleets.Count ) >= invasionScore )
                {
                    PlanetSiege.MultiOrderStartSiege( botRef.actorId, fleetGroupHomeCheck.Id, new ArrayList( siegeFleets.Where( p => p.FleetType == EFleetType.Siege ).Select( p => p.Id ).ToArray() ) );
                    MCDebug.Logger.LogInfo<AI>( "[Bot " + botRef.actorId + "] AttackSystem behavior: starting siege at system " + fleetGroupHomeCheck.name + "." );
                    stateMachine.SwitchState( state_invasionOrSiege );
                    return;
                }
                else if( invasionFleets.Count > 0 )
                {
                    PlanetInvasion.MultiOrderStartInvasion( botRef.actorId, fleetGroupHomeCheck.Id, new ArrayList( invasionFleets.Where( p => p.FleetType == EFleetType.Invasion ).Select( p => p.Id ).ToArray() ) );
                    MCDebug.Logger.LogInfo<AI>( "[Bot " + botRef.actorId + "] AttackSystem behavior: starting invasion at system " + fleetGroupHomeCheck.name + "." );
                    stateMachine.SwitchState( state_invasionOrSiege );
                    return;
                }
                else
                    dataSet.fleets.Clear();                
            }

            // Reached when the target is already owned by the bot or engaged, or after the ids
            // were dropped; targetSystem is kept for the next loop.
            stateMachine.SwitchState( state_Wait );
        }
        else if( fleetGroupHomeCheck != null && fleetGroupHomeCheck != targetSystem )
        {
            // Docked at another, unengaged system: the move order is issued again, and if no path
            // is found the fleets are forgotten.
            if( fleetGroupHomeCheck.battle == null && fleetGroupHomeCheck.invasion == null && fleetGroupHomeCheck.siege == null )
            {
                int[] path;
                float metric;
                if( LogisticsManager.FindPathBetween( fleetGroupHomeCheck.Id, targetSystem.Id, this.botRef.actorId, SafetyFlags.AvoidNothing, false, out path, out metric ) )
                {
                    FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem( botRef.actorId, fleetGroupHomeCheck.Id, targetSystem.Id, new ArrayList( dataSet.fleets ), new ArrayList( path ) );
                    MCDebug.Logger.LogInfo<AI>( "[Bot " + botRef.actorId + "] AttackSystem behavior: fleets moving from system " + fleetGroupHomeCheck.name + " to system " + targetSystem.name + "." );
                }
                else
                {
                    dataSet.fleets.Clear();
                    stateMachine.SwitchState( state_Wait );
                    MCDebug.Logger.LogInfo<AI>( "[Bot " + botRef.actorId + "] AttackSystem behavior: path could not be found from " + fleetGroupHomeCheck.name + " to system " + targetSystem.name + ". Forgetting fleets." );
                }
            }
        }
        //Wait if there are no fleets assigned.
        else if( dataSet.fleets.Count == 0 )
        {
            // Fleets without a home system leave the state unchanged; only an empty list sends it
            // back to waiting.
            stateMachine.SwitchState( state_Wait );
        }
    }

    // picks a target among the behaviour's systems that is not the home system, not destroyed and not ours; else waits
    bool PickTargetSystem( PlanetSystem homeSystem )
    {
        var targetQueury = from sys in dataSet.systems where homeSystem != sys && sys.CurrentSystemClass > 0 && sys.OwnerId != botRef.actorId select sys;

        if( targetQueury.Count() > 0 )
        {
            targetSystem = targetQueury.ElementAt( UnityEngine.Random.Range( 0, targetQueury.Count() ) );
            return true;
        }

        MCDebug.Logger.LogWarning<AI>( "AICaptureOrDestroySystemBehavior: Could not find appriopriate target system. " );
        stateMachine.SwitchState( state_Wait );
        return false;
    }

    void state_invasionOrSiege()
    {
        if( stateMachine.EnterState )
        {
            _state = DebugState.Attacking;
        }

        // Holds while any invasion, siege or battle remains at the target; dataSet.fleets is kept,
        // so survivors are reused on the next entry to state_spawnAndMove.
        if( targetSystem.invasion == null && targetSystem.siege == null && targetSystem.battle == null )
        {
            stateMachine.SwitchState( state_Wait );
        }
    }

    public override void OnGUI()
    {
        // Two columns in one box: labels on the left, and the current debug state and target name
        // on the right.
        GUILayout.BeginHorizontal( GalaxyAtWarVisualizator.SelectionBoxStyle );

        GUILayout.BeginVertical();
        GUILayout.Label( "State" );
        GUILayout.Label( "Target System" );
        GUILayout.EndVertical();

        GUILayout.BeginVertical();
        GUILayout.Label( _state.ToString() );
        GUILayout.Label( targetSystem != null ? targetSystem.name : "null" );
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }
}
