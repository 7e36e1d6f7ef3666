using MCDebug;
using MCLib;

[RegisterInDebugMenu]
public class Multiplayer : LoggerChannel
{
}
