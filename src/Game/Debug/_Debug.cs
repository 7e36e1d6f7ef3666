using UnityEngine;

[MCDebug.RegisterInDebugMenu]
public class Sound : MCDebug.LoggerChannel
{
  public Sound()
  {
  }
}
