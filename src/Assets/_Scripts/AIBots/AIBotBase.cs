/*
 * Base for AI bots that each control one actor. Derived bots register timed actions and add
 * mission behaviors, and each call to Update runs the Think hook, then every due timed action,
 * then due mission behaviors. Fleets are kept as proxies in a private list. OnGUI draws a debug
 * panel of the active behaviors when mission behavior debugging is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public abstract class AIBotBase 
{
    #region Types
    public class ActionDesc {
        public Action action;
        public float actionInterval;
        public float actionTimeStamp;

        public ActionDesc( Action action, float interval )
        {
            this.action = action;
            this.actionInterval = interval;
            // The first run is one interval after registration: registered at time 10 with
            // interval 2, it first fires once the time passes 12.
            this.actionTimeStamp = GalaxyAtWarTimer.time  + interval;
        }
    }
    #endregion

    #region Members
    List<ActionDesc> registeredActions = new List<ActionDesc>();

    public ActorId actorId;
    public GalaxyAtWarActor actorRef;

    List<AIFleetProxy> fleets = new List<AIFleetProxy>();
    List<AIMissionBehavior> missionBehaviors = new List<AIMissionBehavior>();

    public float checkTimeStamp = 0;
    #endregion

    #region Interface
    public abstract string Name {  get; }
    #endregion

    #region Methods
    public AIBotBase( ActorId actorId )
    {
        this.actorId = actorId;
        // The actor reference is looked up once here and is not refreshed later.
        this.actorRef = GalaxyAtWarClient.Instance.GetActorById( actorId );
    }

    /// <summary>
    /// Registers action to be called when the time comes.
    /// When registering action for the same delegate it updates the interval.
    /// </summary>
    /// <param name="updateInterval">Logic update interval</param>
    protected void RegisterAction( Action action, float updateInterval )
    {
        // Matching uses delegate equality, so the same method bound to the same target counts as
        // already registered.
        ActionDesc actionDesc = registeredActions.Find( delegate( ActionDesc desc )
        {
            return desc.action == action;
        } );

        //Update interval
        if( actionDesc != null )
        {
            // Only the interval changes and the pending timestamp is kept, so the new interval
            // applies after the next scheduled run.
            actionDesc.actionInterval = updateInterval;
            return;
        }

        registeredActions.Add( new ActionDesc( action, updateInterval ) );
    }

    public void AddBehavior( AIMissionBehavior behavior )
    {
        // With the timestamp set to now, the behavior runs in the first Update whose time is
        // strictly later. An inactive behavior is dropped and never stored.
        behavior.actionTimestamp = GalaxyAtWarTimer.time;
        if( behavior.isActive )
            missionBehaviors.Add( behavior );
    }

    protected bool IsFleetAssignedToMissionBehavior( Fleet fleet )
    {
        foreach( AIMissionBehavior behavior in missionBehaviors )
        {
            // A fleet counts as assigned if its Id appears in the fleet set of any stored
            // behavior.
            if( behavior.dataSet.fleets.Contains( fleet.Id ) )
                return true;
        }

        return false;
    }

    public void Update()
    {
        Think();

        //Run registered actions
        for( int i = 0; i < registeredActions.Count; i++ )
        {
            ActionDesc actionDesc = registeredActions[i];
            // The comparison is strict, so an action never runs in the same Update that its
            // timestamp is reached, only after it.
            if( GalaxyAtWarTimer.time > actionDesc.actionTimeStamp )
            {
                actionDesc.action();
                // The timestamp advances by one interval rather than resetting to now, so lost
                // time is caught up one run per Update. With timestamp 12, interval 2 and time 17,
                // the action runs and the timestamp moves to 14, then 16, then 18 over later
                // calls.
                actionDesc.actionTimeStamp += actionDesc.actionInterval;
            }
        }

        for( int i = 0; i < missionBehaviors.Count; i++ )
        {
            AIMissionBehavior behavior = missionBehaviors[i];

            if( GalaxyAtWarTimer.time > behavior.actionTimestamp )
            {
                if( !behavior.IsAbleToPerform() )
                {
                    // Breaking right after RemoveAt keeps the shifted indices from being walked.
                    // Behaviors later in the list wait until the next Update.
                    missionBehaviors.RemoveAt( i );
                    break;
                }

                behavior.Think();
                // There is no interval here, so a behavior thinks on every Update in which the
                // time has moved forward.
                behavior.actionTimestamp = GalaxyAtWarTimer.time;
            }
        }
    }

    protected virtual void Think()
    {
    }

    public virtual void OnGUI()
    {
        if( GalaxyAtWarDebug.DebugMissionBehaviors )
        {
            UnityEngine.GUILayout.BeginVertical( GalaxyAtWarVisualizator.SelectionBoxStyle );
            UnityEngine.GUILayout.Label( "[" + Name + "]" );
            UnityEngine.GUILayout.Label( "Active Mission Behaviors" );

            for( int i = 0; i < missionBehaviors.Count; i++ )
            {
                AIMissionBehavior behavior = missionBehaviors[i];

                UnityEngine.GUILayout.BeginHorizontal( GalaxyAtWarVisualizator.SelectionBoxStyle );

                UnityEngine.GUILayout.BeginVertical();
                UnityEngine.GUILayout.Label( "Type" );
                UnityEngine.GUILayout.Label( "Fleets" );
                UnityEngine.GUILayout.Label( "Systems" );
                UnityEngine.GUILayout.Label( "Duration" );
                UnityEngine.GUILayout.Label( "StartOnSignal" );
                UnityEngine.GUILayout.Label( "StopOnSignal" );
                UnityEngine.GUILayout.Label( "StopOnFleetsLost" );
                UnityEngine.GUILayout.EndVertical();

                UnityEngine.GUILayout.BeginVertical();
                UnityEngine.GUILayout.Label( behavior.GetType().ToString() );
                UnityEngine.GUILayout.Label( behavior.dataSet.fleets.Count.ToString() );

                string systems = string.Empty;
                foreach( PlanetSystem sys in behavior.dataSet.systems )
                    systems += sys.name + ( sys == behavior.dataSet.systems.Last() ? string.Empty : ", " );

                UnityEngine.GUILayout.Label( systems );
                UnityEngine.GUILayout.Label( behavior.definition.Duration );
                UnityEngine.GUILayout.Label( behavior.definition.startOnSignal );
                UnityEngine.GUILayout.Label( behavior.definition.stopOnSignal );
                UnityEngine.GUILayout.Label( behavior.definition.stopOnFleetsLost ? "yes" : "no" );
                UnityEngine.GUILayout.EndVertical();

                UnityEngine.GUILayout.EndHorizontal();

                behavior.OnGUI();
            }

            UnityEngine.GUILayout.EndVertical();
        }

    }

    public virtual void AddFleet( Fleet fleet )
    {
        AIFleetProxy newFleetProxy = new AIFleetProxy( fleet );
        fleets.Add( newFleetProxy );
    }

    public virtual void RemoveFleet( Fleet fleet )
    {
        AIFleetProxy proxy = GetProxyForFleet( fleet );
        fleets.RemoveWhere( (f)=>proxy == f );
    }

    private AIFleetProxy GetProxyForFleet( Fleet fleet )
    {
        var fleetIE = from p in fleets where p.myFleet == fleet select p;

        // A proxy is returned only when exactly one matches. No match or a duplicate match yields
        // null.
        if( fleetIE.Count() == 1 )
            return fleetIE.First();

        return null;
    }
    #endregion
}
