using System.Collections;

public class GameplayEvent : AnalyticsEventBase
{
  private string _playerLeftName;

  public GameplayEvent(string playerLeftName)
  {
    _playerLeftName = playerLeftName;
  }

  public GameplayEvent()
  {
  }

  public override JSon GenerateEvent()
  {
    var jsonObj = new JSon();
    jsonObj.Set("Map Name", GalaxyAtWarClient.MapName);
    jsonObj.Set("Winner Name", GalaxyAtWarClient.WinnerName);
    jsonObj.Set("Player Name", GalaxyAtWarClient.LocalPlayerName);
    jsonObj.Set("Game Duration", GalaxyAtWarTimer.time);

    if (!string.IsNullOrEmpty(_playerLeftName))
    {
      jsonObj.Set("Player Left", _playerLeftName);
    }

    ArrayList playersData = new ArrayList();
    foreach (GalaxyAtWarActor actor in GalaxyAtWarClient.Instance.Actors.Values)
    {
      var analytics = GalaxyAtWarAnalytics.GetForActor(actor.ID);
      var analyticsParams = analytics.ToHashtable();
      analyticsParams["Player Name"] = actor.Name;
      analyticsParams["Is Human"] = (actor.IsHuman ? "True" : "False");
      playersData.Add(analyticsParams);
    }
    jsonObj.Set("Players", playersData);

    return jsonObj;
  }
}
