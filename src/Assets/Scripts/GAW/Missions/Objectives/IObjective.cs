public interface IObjective
{
	ObjectiveResult Check();

	string GetCaption();
	string GetDescription();
	string GetStatus();

	bool GetNeedsUserInput();
	void HandleUserInput();
}
