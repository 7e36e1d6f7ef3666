using Xunit;

public class BootTests : GameTest
{
    [Fact]
    public void BootsToTheMainMenuAndExitEndsTheProgram()
    {
        foreach (string button in new[] { "Missions", "Multiplayer", "Skirmish", "Options", "Statistics", "Credits", "Exit" })
            Assert.True(Shows("Button", button), button + "\n" + Screen());
        Do("wait 3");
        Assert.Contains("Welcome, Commander", Screen());

        Do("click Exit", "wait 1");
        Assert.True(Game.Ended);
    }
}
