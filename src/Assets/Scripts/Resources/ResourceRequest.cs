/*
 * Holds a resource request for a system on behalf of a production task, tracking counts delivered,
 * lost and in space plus the extraction task and transport fleet ids involved; Create builds one
 * with its Id set.
 */
using UnityEngine;
using System.Collections.Generic;

public class ResourceRequest : GalaxyAtWarObject
{
	[MultiField] public int systemId;
	[MultiField] public int count;
	[MultiField] public int productionTaskId;
	[MultiField] public int resourcesDelivered;
	[MultiField] public int resourcesLost;
	[MultiField] public int resourcesInSpace;
	[MultiField] public bool abortRequest;
	
	[MultiField] public List<int> extractionTasks;
	[MultiField] public List<int> transportFleets;
	
	[MultiField] public float processTimeStamp;
	[MultiField] public float checkTimeStamp;
	
	/// <summary>
	/// Both constructors create the two lists, so code reading them never meets null.
	/// </summary>
	public ResourceRequest()
    {
		extractionTasks = new List<int>();
		transportFleets = new List<int>();
	}
	
	public ResourceRequest(int systemId, int productionTaskId, int count)
    {
		extractionTasks = new List<int>();
		transportFleets = new List<int>();
		
		this.systemId = systemId;
		this.count = count;
		this.productionTaskId = productionTaskId;
		abortRequest = false;
	}
	
	public static ResourceRequest Create(int requestId, int systemId, int productionTaskId, int count)
	{
		// The constructor takes no id, so the initializer assigns the inherited Id after
		// construction.
		return new ResourceRequest(systemId, productionTaskId, count) { Id = requestId };
	}
}
