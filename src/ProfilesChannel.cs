/*
 * Declares a logger channel type that adds no members of its own.
 */
using MCDebug;

public class ProfilesChannel : LoggerChannel
{
}
