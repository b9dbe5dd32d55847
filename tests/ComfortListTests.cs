/// <summary>
/// Checks the comfort list that the plug-in draws in OnGUI by running the example host in its own
/// process and reading the printed label lines. Draw replays the Camp setup, then the test's
/// commands, then 1.1 seconds of frames and one OnGUI call, so later commands override Camp's. A
/// Session reused across Draw calls keeps its folder and config file, which is how a choice is
/// checked after a restart.
/// </summary>
public class ComfortListTests
{
    private const string Show = "set [3. Comfort List] Show Comfort Pieces List = true";
    private const string ShowMissing = "set [4. Missing Comfort] Show Missing Comfort Pieces = true";
    private const string Red = "RGBA(1.000, 0.000, 0.000, 1.000)";

    /// Two Bed pieces, a fire, a rug placed twice, a banner and a zero-comfort stone, in shelter.
    private static readonly string[] Camp =
    {
        "prefab 2 Bed bed", "prefab 1 Bed cot", "prefab 3 Bed goodbed", "prefab 1 Fire campfire",
        "prefab 1 None rug", "prefab 2 None banner", "prefab 0 None stone", "world",
        "build 1 1 bed", "build 1 2 cot", "build 2 0 campfire", "build 0 3 rug", "build 3 0 rug", "build 2 2 stone",
        "shelter on", Show,
    };

    private static string Draw(Session session, params string[] commands)
    {
        return session.Run(Camp.Concat(commands).Append("wait 1.1").Append("gui").ToArray());
    }

    [Fact]
    public void ListShowsTheBestPieceOfEachGroupAndEachNoneNameOnce()
    {
        // X 10 and Y 50 land at 192 and 540 on the 1920 x 1080 screen, so both are read as percent
        // of it. The expected rows keep bed (2) over cot (1) in Bed, list rug once though it is
        // built twice, and leave out stone, which gives 0.
        var output = Draw(new Session(), "set [3. Comfort List] X Value = 10", "set [3. Comfort List] Y Value = 50",
            "set [3. Comfort List] Font Size = 20", "set [3. Comfort List] Font Color = 00FF00FF");
        var green = "RGBA(0.000, 1.000, 0.000, 1.000) size 20: ";
        Assert.Equal(new[]
        {
            "label at (192, 540) " + green + "Piece Name\t| Comfort \t| Comfort Group",
            "label at (192, 562) " + green + "bed     \t| 2 Comfort \t| Bed",
            "label at (192, 582) " + green + "campfire\t| 1 Comfort \t| Fire",
            "label at (192, 602) " + green + "rug     \t| 1 Comfort \t| None",
        }, Session.Lines(output, "label"));
    }

    [Fact]
    public void MissingPiecesThatWouldRaiseComfortAreAddedInOrderInTheMissingColour()
    {
        // Cot is known but is not expected, since bed already gives more in Bed; banner and
        // goodbed would add comfort and are expected in red.
        var output = Draw(new Session(), ShowMissing, "know goodbed", "know banner", "know cot");
        Assert.Equal(new[] { "rug", "banner", "campfire", "bed", "goodbed" }, Session.Rows(output));
        Assert.Equal(new[] { "banner", "goodbed" }, Session.Rows(output, Red));
    }

    [Fact]
    public void HotkeyTogglesTheListAndTheChoiceLastsARestart()
    {
        var session = new Session();
        Assert.Empty(Session.Lines(Draw(session, "key F7"), "label"));
        // The first Draw hid the list, and the restarted process starts hidden from the saved
        // toggle, so the "gui" before the key must print nothing or the count would exceed 4. The
        // final OnGUI prints the header and three rows.
        var output = Draw(session, "gui", "key F7", "wait 0.02");
        Assert.Equal(4, Session.Lines(output, "label").Length);
    }

    [Fact]
    public void GhostsAreDroppedAndCountAsMissing()
    {
        // The goodbed ghost stands in range, yet goodbed is still expected as missing.
        var output = Draw(new Session(), ShowMissing, "know goodbed", "ghost 0 1 goodbed");
        Assert.Equal(new[] { "goodbed" }, Session.Rows(output, Red));
    }

    [Fact]
    public void OnlyKnownPiecesAreMissingUnlessTheFilterIsOff()
    {
        Assert.Empty(Session.Rows(Draw(new Session(), ShowMissing), Red));
        var output = Draw(new Session(), ShowMissing, "set [4. Missing Comfort] Show Only Known Missing Comfort Pieces = false");
        Assert.Equal(new[] { "banner", "goodbed" }, Session.Rows(output, Red));
    }

    [Fact]
    public void NothingIsDrawnOutOfShelterUnlessIgnoreShelterIsOn()
    {
        Assert.Empty(Session.Lines(Draw(new Session(), "shelter off"), "label"));
        Assert.NotEmpty(Session.Lines(Draw(new Session(), "shelter off", "set [2. Options] Ignore Shelter = true"), "label"));
    }

    [Fact]
    public void NothingIsDrawnAndTheHotkeyDoesNothingWhileTheModIsDisabled()
    {
        var session = new Session();
        // While the mod is off, F7 leaves the saved toggle at True.
        Assert.Empty(Session.Lines(Draw(session, "set [1. Enable Mod] Mod Enabled = false", "key F7", "wait 0.02"), "label"));
        Assert.Contains("Value of Hotkey toggle (showing/not showing) = True", session.ConfigText);
    }
}
