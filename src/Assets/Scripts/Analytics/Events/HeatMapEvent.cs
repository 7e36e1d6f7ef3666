using System.Collections;
using System.Globalization;
using UnityEngine;

public class HeatMapEvent : AnalyticsEventBase
{
  public HeatMapEvent()
  {

  }

  public override string GetEventType()
  {
    string mapName = GalaxyAtWarClient.MapName;
    CultureInfo cultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
    TextInfo textInfo = cultureInfo.TextInfo;
    mapName = textInfo.ToTitleCase(mapName);
    mapName = mapName.Replace(" ", System.String.Empty) + "HeatMapEvent";

    return mapName;
  }

  public override JSon GenerateEvent()
  {
    var jsonObj = new JSon();
    jsonObj.Set("Map Name", GalaxyAtWarClient.MapName);

    var presenceParams = new Hashtable();
    var warfareParams = new Hashtable();
    var logisticsParams = new Hashtable();
    foreach (PlanetSystem system in GalaxyAtWarCore.planetSystems)
    {
      presenceParams.Add(system.name, system.totalPresenceHeat / 60.0f);
      warfareParams.Add(system.name, system.warfareHeat / 60.0f);
      logisticsParams.Add(system.name, system.totalLogisticsHeat / 60.0f);
    }
    jsonObj.Set("Presence", presenceParams);
    jsonObj.Set("Warfare", warfareParams);
    jsonObj.Set("Logistics", logisticsParams);

    jsonObj.Set("Game Duration", GalaxyAtWarTimer.time);

    return jsonObj;
  }
}
