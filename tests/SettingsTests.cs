/*
 * Tests the settings file, the command-line options and the one-time autostart default. Each test
 * instance gets its own temp folder, which Dispose deletes, and the settings file sits in a
 * TaskbarCreatures subfolder inside it. The autostart test changes the real autostart entry for an
 * executable path in that folder and turns it off again in finally.
 */
using System;
using System.IO;
using TaskbarCreatures;
using Xunit;

public class SettingsTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "tbc-test-" + Guid.NewGuid().ToString("N"));
    string Ini { get { return Path.Combine(dir, "TaskbarCreatures", "settings.ini"); } }

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    [Fact]
    public void SettingsRoundTripAndBadLinesKeepDefaults()
    {
        // Loading a file that does not exist yet must give the defaults.
        Settings fresh = Settings.Load(Ini);
        Assert.True(fresh.ShowLabels && fresh.Chatty && !fresh.Welcomed);
        Assert.Equal(300, fresh.SleepAfterSeconds);

        fresh.ShowLabels = false;
        fresh.SleepAfterSeconds = 180;
        fresh.Offset = 1.25;
        fresh.Welcomed = true;
        fresh.AutostartMark = AutostartMark.Pending;
        fresh.Save();
        Settings back = Settings.Load(Ini);
        Assert.False(back.ShowLabels);
        Assert.Equal(180, back.SleepAfterSeconds);
        Assert.Equal(1.25, back.Offset);
        Assert.True(back.Welcomed);
        Assert.Equal(AutostartMark.Pending, back.AutostartMark);

        // Writes a line without '=', a non-boolean and a non-number. Only Offset=2.5 parses; the
        // other keys keep their defaults of true and 300.
        File.WriteAllLines(Ini, new[] { "garbage", "Chatty=maybe", "Offset=2.5", "SleepAfterSeconds=x" });
        back = Settings.Load(Ini);
        Assert.True(back.Chatty);
        Assert.Equal(2.5, back.Offset);
        Assert.Equal(300, back.SleepAfterSeconds);
    }

    [Fact]
    public void AFailedSaveDoesNotThrow()
    {
        Directory.CreateDirectory(dir);
        // A plain file named like the settings folder makes that folder impossible to create, so
        // the test passes only if Save absorbs the failure.
        File.WriteAllText(Path.Combine(dir, "TaskbarCreatures"), "a file where the folder should be");
        Settings.Load(Ini).Save();
    }

    [Fact]
    public void OptionsFromTheCommandLine()
    {
        // "--what" is unknown and must be skipped without disturbing the options after it.
        Options o = Options.Parse(new[] { "--what", "--demo", "--sleep-after", "7.5", "--idle-file", "/tmp/idle" });
        Assert.True(o.Demo);
        Assert.Equal(7.5, o.SleepAfterSeconds);
        Assert.Equal("/tmp/idle", o.IdleFile);
        // A negative sleep time is raised to 0.
        Assert.Equal(0, Options.Parse(new[] { "--sleep-after", "-3" }).SleepAfterSeconds);
        Assert.Null(Options.Parse(new string[0]).IdleFile);
    }

    [Fact]
    public void AutostartIsOnOnceByDefaultAndTheUsersChoiceSettlesIt()
    {
        string exe = Path.Combine(dir, "TaskbarCreatures.exe");
        try
        {
            Settings s = Settings.Load(Ini);
            AutostartDefault.Apply(s, exe);
            Assert.True(Autostart.IsEnabled(exe));
            // Apply writes Done to the saved file, so a fresh Load sees it.
            Assert.Equal(AutostartMark.Done, Settings.Load(Ini).AutostartMark);

            // The user turns it off from the menu; later starts leave it off.
            AutostartDefault.Settle(s);
            Assert.True(Autostart.Set(exe, false));
            // After Settle, Apply must leave the user's choice of off alone.
            AutostartDefault.Apply(Settings.Load(Ini), exe);
            Assert.False(Autostart.IsEnabled(exe));

            // A Pending mark left by a failed write is tried again.
            Settings pending = Settings.Load(Ini);
            pending.AutostartMark = AutostartMark.Pending;
            AutostartDefault.Apply(pending, exe);
            Assert.True(Autostart.IsEnabled(exe));
        }
        finally
        {
            // Leaves autostart off whatever the outcome of the test.
            Autostart.Set(exe, false);
        }
    }
}
