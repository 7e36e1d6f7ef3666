/*
 * Declares a debug-menu logging channel with no members of its own.
 */
using ExitGames.Client.Photon;

[MCDebug.RegisterInDebugMenu]
public class PhotonCloud : MCDebug.LoggerChannel
{

}
