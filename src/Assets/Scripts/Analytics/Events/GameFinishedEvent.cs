using System.Collections;
using ExitGames.Client.Photon.LoadBalancing;

public class GameFinishedEvent : AnalyticsEventBase
{
  public GameFinishedEvent()
  {

  }

  public override JSon GenerateEvent()
  {
    var jsonObj = new JSon();
    jsonObj.Set("Map Name", GalaxyAtWarClient.MapName);
    jsonObj.Set("Player Name", GalaxyAtWarClient.LocalPlayerName);
    jsonObj.Set("Multiplayer Games Won", ProfilesManager.GetActiveProfile().MultiplayerGamesWon);
    jsonObj.Set("Multiplayer Games Lost", ProfilesManager.GetActiveProfile().MultiplayerGamesLost);
    jsonObj.Set("Avarage FPS", GalaxyAtWarVisualizator.FPS);
    jsonObj.Set("Avarage APM", GalaxyAtWarAnalytics.GetForActor(GalaxyAtWarClient.LocalHumanActorID).NumActions / (GalaxyAtWarTimer.time / 60.0f));
    jsonObj.Set("URL", UnityEngine.Application.absoluteURL);
    jsonObj.Set("SrcValue", UnityEngine.Application.srcValue);

    var otherPlayers = new ArrayList();
    var players = GalaxyAtWarClient.GetPlayers();
    foreach(GalaxyAtWarPlayer player in players)
    {
      if (player.Name != GalaxyAtWarClient.LocalPlayerName)
      {
        otherPlayers.Add(player.Name);
      }
    }
    jsonObj.Set("Other Players", otherPlayers);
    jsonObj.Set("Game Duration", GalaxyAtWarTimer.time);
    jsonObj.Set("Winner Name", GalaxyAtWarClient.WinnerName);

    return jsonObj;
  }
}
