using UnityEngine;

using Behaviors.Boss;
using Game;
using Game.Logic;
using Game.Views;
using Gui.Fleet2;
using Gui.FleetEditing;
using Gui;
using MCDebug;
using StateMachine;

 
[RegisterInDebugMenu]
public class FleetManipulation : LoggerChannel
{
 	public FleetManipulation()
 	{
 	}
}
