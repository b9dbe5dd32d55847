/// <summary>
/// Checks the comfort level, cozy delay and rested time that the host's "rest" command prints after
/// settings change.
/// </summary>
public class RestingRulesTests
{
    private static string[] Levels(string output) => Session.Lines(output, "comfort level");

    [Fact]
    public void ComfortCountsThePiecesWithinComfortRange()
    {
        var output = new Session().Run("prefab 2 Bed bed", "world", "build 15 0 bed", "shelter on",
            "rest", "set [2. Options] Comfort Range = 20", "rest");
        // The bed at 15 lies outside the default range of 10, leaving 1 plus 1 for shelter; at
        // range 20 its 2 gives 4.
        Assert.Equal(new[] { "comfort level 2", "comfort level 4" }, Levels(output));
    }

    [Fact]
    public void IgnoreShelterGivesThePiecesComfortButTheShelterBonusOnlyInShelter()
    {
        var output = new Session().Run("prefab 2 Bed bed", "world", "build 1 1 bed",
            "rest", "set [2. Options] Ignore Shelter = true", "rest", "shelter on", "rest");
        // Out of shelter the level is 1; with Ignore Shelter the bed's 2 makes 3, and shelter adds
        // its 1 for 4.
        Assert.Equal(new[] { "comfort level 1", "comfort level 3", "comfort level 4" }, Levels(output));
    }

    [Fact]
    public void EachComfortPrefabGetsASettingForThePrefabAndItsPlacedPieces()
    {
        var session = new Session();
        var output = session.Run("prefab 2 Bed bed", "prefab 0 None stone", "world", "shelter on",
            "set [6. Comfort Settings] bed = 4", "build 1 1 bed", "rest", "set [6. Comfort Settings] bed = 5", "rest");
        // The setting replaces the bed's 2: 1 + 1 + 4 = 6, then 7.
        Assert.Equal(new[] { "comfort level 6", "comfort level 7" }, Levels(output));
        Assert.DoesNotContain("stone", session.ConfigText);

        // A second run keeps 5 from the file and runs "world" twice without an error line.
        output = session.Run("prefab 2 Bed bed", "world", "world", "build 1 1 bed", "shelter on", "rest");
        Assert.Equal(new[] { "comfort level 7" }, Levels(output));
        Assert.DoesNotContain("error", output);
    }

    [Fact]
    public void RestedDelayReachesNewAndExistingCozyEffects()
    {
        var output = new Session().Run("world", "rest", "set [2.Options] Rested Delay = 5", "rest");
        Assert.Equal(new[] { "cozy delay 20", "cozy delay 5" }, Session.Lines(output, "cozy delay"));
    }

    [Fact]
    public void RestedTimeReachesNewAndExistingRestedEffects()
    {
        var output = new Session().Run("prefab 2 Bed bed", "world", "build 1 1 bed", "shelter on", "rest",
            "set [2.Options] Base Rested Time = 100", "set [2.Options] Rested per Comfort = 10", "rest");
        // Level 4 gives 480 + 60 × 3 = 660, then 100 + 10 × 3 = 130.
        Assert.Equal(new[] { "rested time 660", "rested time 130" }, Session.Lines(output, "rested time"));
    }
}
