public enum CommandState
{
    NeverProcessed,
    Started,
    InProgress,
    Completed,
    Failed
}
