/*
 * Declares a debug-menu logging channel with no members of its own.
 */
using MCDebug;

[RegisterInDebugMenu]
public class Multiplayer : LoggerChannel
{
}
