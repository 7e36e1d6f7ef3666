public enum ObjectiveResult
{
	Success,
	InProgress,
	Failure
}
