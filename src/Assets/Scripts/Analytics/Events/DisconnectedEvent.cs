using ExitGames.Client.Photon;

public class DisconnectedEvent : AnalyticsEventBase
{
  private StatusCode _statusCode;
  public DisconnectedEvent(StatusCode code)
  {
    _statusCode = code;
  }

  public override JSon GenerateEvent()
  {
    var jsonObj = new JSon();
    jsonObj.Set("Map Name", GalaxyAtWarClient.MapName);
    jsonObj.Set("Game Duration", GalaxyAtWarTimer.time);
    jsonObj.Set("Player Name", GalaxyAtWarClient.LocalPlayerName);
    jsonObj.Set("Status Code", _statusCode.ToString());

    return jsonObj;
  }
}
