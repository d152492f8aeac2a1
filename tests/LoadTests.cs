/// <summary>
/// Checks the plug-in's start: the default settings file it writes, how it stops when the locker
/// bundle is missing or holds a mesh of another size, and how edited settings are clamped and
/// applied on the next start.
/// </summary>
public class LoadTests : Game
{
    private static readonly string Bundle = Path.Combine(AppContext.BaseDirectory, "suitlockerassets");
    private static string Cfg => Path.Combine(Paths.ConfigPath, "garvalio.suitlocker.cfg");

    [Fact]
    public void LoadWritesTheDefaultSettingsAndLogs()
    {
        Start();
        Assert.Contains("SuitLocker loaded. Uses the supplied locker", Log.ToString());
        var cfg = File.ReadAllText(Cfg);
        foreach (var line in new[] { "HoldSeconds = 0.7", "PositionOffset = 0, 0, 0", "RotationOffset = 0", "LockerScale = 1.2", "MountBelowAnchor = 0.9", "## Time to hold the game's interact control" })
            Assert.Contains(line, cfg);
    }

    [Theory]
    [InlineData(null, "SuitLocker needs suitlockerassets beside SuitLocker.dll.")]
    [InlineData("Assets/Locker/SuitLocker.prefab 1.2 2.0 0.5", "needs its new baked mesh bundle")]
    public void LoadStopsWithoutTheBundleOrWithAnotherMesh(string bundle, string message)
    {
        // The bundle file is shared by all tests, so the finally block writes the original text
        // back, also after the delete case.
        var original = File.ReadAllText(Bundle);
        try
        {
            if (bundle == null) File.Delete(Bundle);
            else File.WriteAllText(Bundle, bundle);
            Start();
            Assert.Contains(message, Log.ToString());
            Assert.DoesNotContain("SuitLocker loaded", Log.ToString());
            Assert.Null(Locker);
        }
        finally { File.WriteAllText(Bundle, original); }
    }

    [Fact]
    public void EditedSettingsAreReadOnTheNextLoadAndClamped()
    {
        Start();
        var foot = Locker.transform.position;
        // Clears the first game but keeps Paths.ConfigPath, so the second Start reads the edited
        // file.
        PlayerLoop.Reset();
        File.WriteAllText(Cfg, File.ReadAllText(Cfg).Replace("LockerScale = 1.2", "LockerScale = 9").Replace("HoldSeconds = 0.7", "HoldSeconds = 0").Replace("PositionOffset = 0, 0, 0", "PositionOffset = 0, 0.5, 0"));
        Start();
        // A scale of 9 is clamped to 1.5, and a hold of 0 to 0.2.
        Assert.Equal(1.5f, Locker.transform.localScale.x, 3);
        Assert.Equal(.2f, LockerTrigger.timeToHold, 3);
        // The foot is lower by half of the taller height, and raised by the offset.
        Assert.Equal(foot.y - 1.95f * .3f / 2 + .5f, Locker.transform.position.y, 3);
        Assert.Contains("scale 1.5", Log.ToString());
    }
}
