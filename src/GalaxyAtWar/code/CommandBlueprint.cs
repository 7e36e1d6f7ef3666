using System;

/// <summary>
/// A scenario command known to the parser: its name and the handler that runs it.
/// The argument count documents the command; each handler checks its own arguments.
/// </summary>
public class CommandBlueprint
{
    public string name;
    public Func<string[], CmdResultType> commandRef;

    public CommandBlueprint(string name, int argCount, Func<string[], CmdResultType> commandRef)
    {
        this.name = name;
        this.commandRef = commandRef;
    }

    public CommandBlueprint(string name, Func<string[], CmdResultType> commandRef)
        : this(name, -1, commandRef)
    {
    }
}

/// <summary>
/// A command that registers an optional objective of the mission.
/// </summary>
public class OptionalObjectiveBlueprint : CommandBlueprint
{
    public OptionalObjectiveBlueprint(string name, int argCount, Func<string[], CmdResultType> commandRef)
        : base(name, argCount, commandRef)
    {
    }

    public OptionalObjectiveBlueprint(string name, Func<string[], CmdResultType> commandRef)
        : base(name, commandRef)
    {
    }
}
