/*
 * Tracks one production job in a system as resources needed, processed and waiting, plus a
 * production timestamp. CreateTask fills the record, and NetExport static methods fetch it by id
 * to add processed resources, take delivered ones or set the timestamp.
 */
using UnityEngine;

public class ProductionTask : GalaxyAtWarObject
{
	public enum ProductionType { BuildBattleFleet, BuildInvasionFleet, BuildSiegeFleet, RecruitTroops, ConstructBattleStation, ConstructKineticShield }; 
	
	[MultiField] public int resourcesWaitingToBeProcessed;
	[MultiField] public int processedResources;
	[MultiField] public int neededResources;
	[MultiField] public ActorId ownerId;
	[MultiField] public int systemId;
	[MultiField] public int productionType;
	
	[MultiField] public float productionTimeStamp;
	
	public ProductionTask() {}
	
	public static ProductionTask CreateTask(ActorId ownerId, int taskId, int productionType, int neededResources, int systemId)
	{
		return new ProductionTask() { neededResources = neededResources,
							ownerId = ownerId,
							systemId = systemId, 
							productionType = productionType,
							Id = taskId, 
							productionTimeStamp = GalaxyAtWarTimer.time };
	}
	
	/// <summary>
	/// With neededResources of zero the task counts as completed as soon as it is created.
	/// </summary>
	public bool IsCompleted() { return processedResources >= neededResources; }
	
	
	[NetExport]
	public static void MultiProductionTaskProcessedResourcesIncrease(int taskId, int processedResourcesIncrease)
	{
		var task = GalaxyAtWarObject.GetById<ProductionTask>(taskId);
		task.processedResources += processedResourcesIncrease;
	}
	
	[NetExport]
	public static void MultiProductionTaskWaitingResourcesSet(int taskId, int resourceCount)
	{
		var task = GalaxyAtWarObject.GetById<ProductionTask>(taskId);
		
		//aktivuje bonus za dostatek surovin na produkci - nastaveny timestamp nastavujeme o bonus pro rychlejsi dokonceni
		var excess = task.processedResources + resourceCount - task.neededResources;
		if(excess > 0)
		{
			task.productionTimeStamp -= GalaxyAtWarRules.PlanetSystemSingleProductionExcessBonus;
		}
		// The waiting amount is capped at what is still missing; starting from 0 waiting, the
		// example above stores clamp(30, 0, 20) = 20, while the analytics below still count all
		// 30.
		task.resourcesWaitingToBeProcessed = Mathf.Clamp(task.resourcesWaitingToBeProcessed +resourceCount, 0, task.neededResources - task.processedResources);
		
		GalaxyAtWarAnalytics.GetForActor(task.ownerId).ResourcesDelivered+=resourceCount;
	}
	
	[NetExport]
	public static void MultiProductionTaskProductionTimeStampSet(int taskId, float newValue)
	{
		var task = GalaxyAtWarObject.GetById<ProductionTask>(taskId);
		task.productionTimeStamp = newValue;
	}
}
