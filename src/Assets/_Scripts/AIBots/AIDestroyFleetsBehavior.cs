/*
 * Runs a bot mission that hunts other actors' fleets. After a random wait it spawns or regroups
 * its fleet group, picks a system from dataSet.systems that holds fleets of any other actor, and
 * moves the group there. Think feeds the state machine the time since actionTimestamp. While the
 * group is docked away from the target, state_spawnAndMove reissues the move on each update. Once
 * the group sits at the target with no battle, invasion or siege, it picks a new target and waits.
 * Fleet ids in dataSet.fleets carry over between loops.
 */
using UnityEngine;
using System.Collections;
using System.Linq;

public class AIDestroyFleetsBehavior : AIMissionBehavior
{
    StateMachine stateMachine;

    /// <summary>
    /// Re-picked on every entry to state_spawnAndMove and again on arrival at an unengaged target.
    /// </summary>
    PlanetSystem targetSystem;

    int currentIdleDuration;

    enum DebugState
    {
        Waiting,
        Moving
    }
    /// <summary>
    /// Only read by OnGUI; no attack order is issued in this behavior, so there is no attacking
    /// value.
    /// </summary>
    DebugState _state;

    public override bool Initialize( AIBotBase bot )
    {
        if( !base.Initialize( bot ) )
            return false;

        // Missions start idle, so the first spawn follows one random wait.
        stateMachine = new StateMachine( state_Wait );
        return true;

    }

    public override void Think()
    {
        base.Think();
        stateMachine.Update( GalaxyAtWarTimer.time - actionTimestamp );
    }

    void state_Wait()
    {
        if( stateMachine.EnterState )
        {
            _state = DebugState.Waiting;
            // Random.Range with int arguments excludes the max: min 5 and max 10 give 5 to 9.
            currentIdleDuration = UnityEngine.Random.Range( dataSet.duration.min, dataSet.duration.max );
        }

        if( stateMachine.TimeInState > currentIdleDuration )
        {
            stateMachine.SwitchState( state_spawnAndMove );
        }
    }

    /// <summary>
    /// On success only targetSystem changes; when no listed system other than homeSystem holds
    /// another actor's fleets, it switches to waiting and returns false.
    /// </summary>
    bool determineTargetSystem( PlanetSystem homeSystem )
    {
        var targetQueury = from sys in dataSet.systems 
                           where homeSystem != sys && AIInterface.GetPlanetSystemTotalFleetCountExceptActor( sys, botRef.actorId ) > 0
                           select sys;

        // Count() and ElementAt each re-run the query, calling
        // GetPlanetSystemTotalFleetCountExceptActor for each system every time.
        if( targetQueury.Count() > 0 )
            targetSystem = targetQueury.ElementAt( UnityEngine.Random.Range( 0, targetQueury.Count() ) );
        else
        {
            MCDebug.Logger.LogWarning<AI>( "AttackFleets Behavior: Could not find appriopriate target system. " );
            stateMachine.SwitchState( state_Wait );
            return false;
        }

        return true;
    }

    void state_spawnAndMove()
    {
        // While ExitState is set nothing is done, so no order goes out during a switch.
        if( stateMachine.ExitState )
            return;
        if( stateMachine.EnterState )
        {
            PlanetSystem homeSystem = null;
            if( dataSet.fleets.Count == 0 ) //If we do not have any fleets than we should spawn one
            {
                // With stopOnFleetsLost, a mission that ever spawned fleets never spawns again
                // once they are all gone.
                if( definition.stopOnFleetsLost && dataSet.maxFleetsEverSpawnedCount > 0 )
                {
                    stateMachine.SwitchState( state_Wait );
                    return;
                }

                // Spawn candidates are the bot's own systems with no battle that the player can't
                // see.
                var systemQuery = from sys in botRef.actorRef.allSystems where sys.battle == null && AIInterface.IsSystemVisibleToPlayer( sys ) == false select sys;

                if( systemQuery.Count() == 0 )
                {
                    MCDebug.Logger.LogWarning<AI>( "AttackFleets Behavior: Cannot find suitable system for spawn. Continuing..." );
                    stateMachine.SwitchState( state_Wait );
                    return;
                }

                homeSystem = systemQuery.ElementAt( UnityEngine.Random.Range( 0, systemQuery.Count() ) );

                for( int i = 0; i < definition.fleets.Count; i++ )
                {
                    // Null spawn results are skipped; homeSystem stays the spawn system for the
                    // move ordered below.
                    Fleet f = SpawnFleetAtSystem( homeSystem, definition.fleets[i] );
                    if( f != null )
                        dataSet.fleets.Add( f.Id );
                }
            }
            else    //we already have fleets, determine home system
            {
                foreach( int fleetId in dataSet.fleets )
                {
                    var fleet = GalaxyAtWarObject.GetById<Fleet>( fleetId );
                    // A fleet with no home system (-1) postpones the whole mission to the next
                    // wait.
                    if( fleet.myFleetGroup.homeSystemId == -1 )
                    {
                        stateMachine.SwitchState( state_Wait );
                        return;
                    }

                    if( homeSystem != null && fleet.myFleetGroup.homeSystem != homeSystem )
                    {
                        //we have problems! fleets are in different systems!
                        dataSet.fleets.Clear();
                        stateMachine.SwitchState( state_Wait );
                        MCDebug.Logger.LogWarning<AI>( "[Bot " + botRef.actorId + "] AttackFleets Behavior: my fleets are in different systems! Forgetting fleets." );
                        return;
                    }

                    homeSystem = fleet.myFleetGroup.homeSystem;
                }
            }

            // The target is re-picked on every entry, even when the old one still holds enemy
            // fleets.
            if( !determineTargetSystem( homeSystem ) )
            {
                stateMachine.SwitchState( state_Wait );
                return;
            }

            if( homeSystem != targetSystem )
            {
                UnityEngine.Debug.Log( "HomeSystem: " + homeSystem );
                UnityEngine.Debug.Log( "TargetSystem: " + targetSystem );
                int[] path;
                float metric;
                // If no path is found, the fleets are kept and the mission goes back to waiting.
                if( LogisticsManager.FindPathBetween( homeSystem.Id, targetSystem.Id, this.botRef.actorId, SafetyFlags.AvoidNothing, false, out path, out metric ) )
                {
                    _state = DebugState.Moving;
                    FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem( botRef.actorId, homeSystem.Id, targetSystem.Id, new ArrayList( dataSet.fleets ), new ArrayList( path ) );
                    MCDebug.Logger.LogInfo<AI>( "[Bot " + botRef.actorId + "] AttackFleets behavior: fleets moving from system " + homeSystem.name + " to system " + targetSystem.name + "." );
                }
                else
                {
                    stateMachine.SwitchState( state_Wait );
                    MCDebug.Logger.LogInfo<AI>( "[Bot " + botRef.actorId + "] AttackFleets behavior: path could not be found from system " + homeSystem.name + " to system " + targetSystem.name + "." );
                }
            }
        }

        // Checked on every update: docked fleets must share one home system, and fleets with no
        // home system are skipped.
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
                fleetGroupHomeCheck = fleet.myFleetGroup.homeSystem;
            }
        }

        // At the target, the state holds while a battle, invasion or siege runs there; once none
        // is left, a new target is picked from here and the mission waits.
        if( fleetGroupHomeCheck == targetSystem )
        {
            //Check if there is enemy in the system.
            if( fleetGroupHomeCheck.battle == null && fleetGroupHomeCheck.invasion == null && fleetGroupHomeCheck.siege == null )
            {
                // The result is ignored: on failure the method switches to waiting itself, and the
                // next line waits in either case.
                determineTargetSystem( fleetGroupHomeCheck );

                stateMachine.SwitchState( state_Wait );
            }
        }
        else if( fleetGroupHomeCheck != null && fleetGroupHomeCheck != targetSystem )
        {
            // Docked at another, unengaged system: the move is ordered again, and if no path is
            // found the fleets are forgotten.
            if( fleetGroupHomeCheck.battle == null && fleetGroupHomeCheck.invasion == null && fleetGroupHomeCheck.siege == null )
            {
                int[] path;
                float metric;
                if( LogisticsManager.FindPathBetween( fleetGroupHomeCheck.Id, targetSystem.Id, this.botRef.actorId, SafetyFlags.AvoidNothing, false, out path, out metric ) )
                {
                    _state = DebugState.Moving;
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
        if( dataSet.fleets.Count == 0 )
        {
            // Reached from a separate if, so it also runs after the branches above and returns to
            // waiting whenever the list is empty.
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
