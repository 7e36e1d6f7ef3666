using System.Linq;
using Xunit;

public class PauseTests : SkirmishGame
{
    [Fact]
    public void PauseMenuStopsTheClockResumesOpensOptionsAndSurrenderLosesTheGame()
    {
        StartDuel();
        Do("key Escape");
        foreach (string button in new[] { "Resume", "Options", "Surrender" })
            Assert.True(Shows("Button", button), button + "\n" + Screen());
        float paused = GalaxyAtWarTimer.time;
        Do("wait 2");
        Assert.Equal(paused, GalaxyAtWarTimer.time);

        Do("click Resume");
        Expect("Button", "Menu");
        Do("wait 2");
        Assert.True(GalaxyAtWarTimer.time > paused + 1, "the clock runs again");

        Do("click Menu", "click Options");
        Expect("Label", "Music volume");
        Do("click Back");
        Expect("Button", "Surrender");
        Do("click Surrender");
        Expect("Label", "Game summary");
        Expect("Label", "Trivial AI has won the game");
        Do("click MAIN MENU");
        Expect("Button", "Skirmish");
    }
}
