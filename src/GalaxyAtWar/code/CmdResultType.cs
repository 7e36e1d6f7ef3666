public enum CmdResultType
{
    InProgress,
    Finished,
    Failed
}
