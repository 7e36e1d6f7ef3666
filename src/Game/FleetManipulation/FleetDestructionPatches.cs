/*
 * Declares an empty LoggerChannel subclass marked with the RegisterInDebugMenu attribute.
 */
using UnityEngine;

using MCDebug;

 
[RegisterInDebugMenu]
public class FleetManipulation : LoggerChannel
{
 	public FleetManipulation()
 	{
 	}
}
