/*
 * Keeps per-actor war statistics: a hidden static instance maps each ActorId to its own
 * GalaxyAtWarAnalytics object, whose public counters and SystemsConquered list are the recorded
 * data. SetupActors or SetForActor must run before GetForActor, which otherwise fails on the null
 * instance. ToHashtable and FromHashtable copy every public field by name through reflection, so a
 * new public field is carried along with no further code.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Assertions;

public class GalaxyAtWarAnalytics
{
	private static GalaxyAtWarAnalytics Instance;

	private Dictionary<ActorId, GalaxyAtWarAnalytics> analytics = new Dictionary<ActorId, GalaxyAtWarAnalytics>();
	public ArrayList SystemsConquered = new ArrayList();

	public int NumActions;

	public int CreatedBattleFleets;
	public int ProducedBattleFleets;
	public int DestroyedBattleFleets;
	public int LostBattleFleets;

	public int CreatedSiegeFleets;
	public int ProducedSiegeFleets;
	public int DestroyedSiegeFleets;
	public int LostSiegeFleets;

	public int CreatedInvasionFleets;
	public int ProducedInvasionFleets;
	public int DestroyedInvasionFleets;
	public int LostInvasionFleets;

	public int CreatedTransportFleets;
	public int LostTransportFleets;
	public int DestroyedTransportFleets;

	public int ResourcesDelivered;

	public int BattleStationsBuilt;
	public int BattleStationsLost;

	public int KineticShieldsBuilt;
	public int KineticShieldsLost;

	public int FleetHitPointsRepaired;

	public int SpaceDamageDealt;
	public int SpaceDamageReceived;

	public int LandDamageDealt;
	public int LandDamageReceived;

	public int AttritionDamageDealt;
	public int AttritionDamageReceived;

	public int ArmiesLost;
	public int ArmiesDestroyed;

	public int PlanetSystemsDestroyed;
	public int PlanetSystemsCaptured;
	public int PlanetSystemsLost;

	/// <summary>
	/// Throws if the instance was never created or the actor has no entry; no fallback object is
	/// made.
	/// </summary>
	public static GalaxyAtWarAnalytics GetForActor(ActorId actor)
	{
		return Instance.analytics[actor];
	}

	public static void SetForActor(ActorId actor, GalaxyAtWarAnalytics analytics)
	{
		if(Instance == null)
		{
			Instance = new GalaxyAtWarAnalytics();
		}
		// An existing entry is overwritten by the assignment below; a new actor first gets a null
		// placeholder.
		if(!Instance.analytics.ContainsKey(actor))
		{
			Instance.analytics.Add(actor, null);
		}

		Instance.analytics[actor] = analytics;
	}

	public static void SetupActors()
	{
		// Discards all earlier entries and gives every current client actor a fresh object with
		// all counters at zero.
		Instance = new GalaxyAtWarAnalytics();
		Instance.analytics = new Dictionary<ActorId, GalaxyAtWarAnalytics>();
		foreach(GalaxyAtWarActor actor in GalaxyAtWarClient.Instance.Actors.Values)
		{
			Instance.analytics.Add(actor.ID, new GalaxyAtWarAnalytics());
		}
	}

	public Hashtable ToHashtable()
	{
		// GetFields() returns public fields only, so the private static instance and the per-actor
		// dictionary stay out of the table.
		FieldInfo[] fields = this.GetType().GetFields();
		Hashtable table = new Hashtable();
		foreach(FieldInfo field in fields)
		{
			table[field.Name] = field.GetValue(this);
		}
		return table;
	}

	public static GalaxyAtWarAnalytics FromHashtable(Hashtable table)
	{
		GalaxyAtWarAnalytics analytics = new GalaxyAtWarAnalytics();
		FieldInfo[] fields = analytics.GetType().GetFields();
		foreach(FieldInfo field in fields)
		{
			// Keys absent from the table leave the field at its default, zero or a new empty list;
			// present values are converted to the field type, e.g. a stored long 5 becomes int 5.
			if(table.Contains(field.Name))
			{
				field.SetValue(analytics, System.Convert.ChangeType(table[field.Name], field.FieldType));
			}
		}
		return analytics;
	}
}
