/// <summary>
/// Starts the example with no commands, so loading the plug-in alone must write every default to
/// the config file, each checked as a whole line. "[2.Options]" without a space is a section of its
/// own. A later run sets Font Size to 30, and a third, empty run must keep it.
/// </summary>
public class LoadTests
{
    [Fact]
    public void StartWritesEveryDefaultAndKeepsAChangedValueAfterARestart()
    {
        var session = new Session();
        session.Run();
        var defaults = new[]
        {
            "[1. Enable Mod]", "Mod Enabled = True",
            "[2. Options]", "Comfort Range = 10", "Ignore Shelter = False",
            "[2.Options]", "Rested Delay = 20", "Base Rested Time = 480", "Rested per Comfort = 60",
            "[3. Comfort List]", "Show Comfort Pieces List = False", "X Value = 2", "Y Value = 35",
            "Font Color = FFFFFFFF", "Font Size = 24", "Toggle Visibility = F7",
            "[4. Missing Comfort]", "Show Missing Comfort Pieces = False",
            "Show Only Known Missing Comfort Pieces = True", "Missing Pieces Font Color = FF0000FF",
            "[9. Advanced Options]", "Value of Hotkey toggle (showing/not showing) = True",
        };
        Assert.All(defaults, line => Assert.Contains(line, session.ConfigText.Split('\n')));

        session.Run("set [3. Comfort List] Font Size = 30");
        session.Run();
        Assert.Contains("Font Size = 30", session.ConfigText);
    }
}
