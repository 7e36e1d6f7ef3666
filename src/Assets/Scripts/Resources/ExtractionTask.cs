/*
 * Holds the counters for one resource extraction request: how much a source system must yield, how
 * much it has extracted, sent or holds ready to send, and the time of its last extraction stamp.
 * CreateTask builds the record, and each NetExport static method finds it by id through GetById
 * and changes a single field.
 */
using UnityEngine;

public class ExtractionTask : GalaxyAtWarObject
{
	[MultiField] public int extractedResources;
	[MultiField] public int neededResources;
	[MultiField] public int sentResources;
	[MultiField] public int resourcesWaitingToBeSent;
	[MultiField] public ActorId ownerId;
	[MultiField] public int systemId;
	[MultiField] public int receiverSystemId;
	[MultiField] public int requestId;
	
	[MultiField] public float extractionTimeStamp;

	public ExtractionTask() {}
	
	
	/// <summary>
	/// Counters left out of the initializer start at zero; the id comes from the caller and the
	/// stamp from the current GalaxyAtWarTimer time.
	/// </summary>
	public static ExtractionTask CreateTask(ActorId ownerId, int requestId, int taskId, int neededResources, int systemId, int receiverSystemId)
	{
		return new ExtractionTask() { neededResources = neededResources,
							receiverSystemId = receiverSystemId,
							ownerId = ownerId,
							systemId = systemId,
							Id = taskId,
							requestId = requestId,
							extractionTimeStamp = GalaxyAtWarTimer.time};
	}
	
	[NetExport]
	public static void MultiExtractionTaskSentResourcesIncrease(int taskId, int sentResourcesIncrease)
	{
		var task = GalaxyAtWarObject.GetById<ExtractionTask>(taskId);
		task.sentResources += sentResourcesIncrease;
	}
	
	[NetExport]
	public static void MultiExtractionTaskExtractedResourcesIncrease(int taskId, int extractedResourcesIncrease)
	{
		var task = GalaxyAtWarObject.GetById<ExtractionTask>(taskId);
		task.extractedResources += extractedResourcesIncrease;
	}
	
	[NetExport]
	public static void MultiExtractionTaskWaitingResourcesSet(int taskId, int newValue)
	{
		var task = GalaxyAtWarObject.GetById<ExtractionTask>(taskId);
		// Overwrites the waiting amount outright, unlike the two increase methods above, which add
		// their value to the stored count.
		task.resourcesWaitingToBeSent = newValue;
	}
	
	
	[NetExport]
	public static void MultiExtractionTaskExtractionTimeStampSet(int taskId, float newValue)
	{
		var task = GalaxyAtWarObject.GetById<ExtractionTask>(taskId);
		task.extractionTimeStamp = newValue;
	}
}
