/*
 * Tests the painted creatures, the taskbar theme probe and the phrases. Draw renders one
 * CreatureView, or its label, into a new bitmap and turns every pixel into one hex string. Two
 * views therefore look different exactly when their strings differ, and the tests compare those
 * strings with HashSet.Add or Assert.NotEqual. The theme test writes the real per-user Personalize
 * registry value and removes it again afterwards.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using Microsoft.Win32;
using TaskbarCreatures;
using Xunit;

public class DrawingTests
{
    /// <summary>
    /// Returns a pixel fingerprint. Without a label the bitmap is a 48x48 creature; with one it is
    /// 85 wide, and its right 37 columns, from x=48, hold the label drawn for a 48-pixel creature.
    /// </summary>
    static string Draw(CreatureView v, bool label = false)
    {
        using (Bitmap bmp = new Bitmap(label ? 85 : 48, 48, PixelFormat.Format32bppPArgb))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            // Every pixel starts as the same nearly transparent black, so any difference in the
            // string comes from the painter.
            g.Clear(Color.FromArgb(1, 0, 0, 0));
            if (label)
                Painter.DrawLabel(g, new Rectangle(48, 0, 37, 48), v, 48, true);
            else
                Painter.DrawCreature(g, new Rectangle(0, 0, 48, 48), v);
            StringBuilder sb = new StringBuilder();
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    sb.Append(bmp.GetPixel(x, y).ToArgb().ToString("x"));
            return sb.ToString();
        }
    }

    [Fact]
    public void EachKindMoodSleepAndStartleLooksDifferent()
    {
        // HashSet.Add returns false for a string it has already seen, so any two matching states
        // across both kinds fail the test.
        var seen = new HashSet<string>();
        foreach (CreatureKind kind in new[] { CreatureKind.Cpu, CreatureKind.Ram })
        {
            // Steps through Mood by value, so this relies on Happy and Overwhelmed bounding a
            // contiguous range.
            for (Mood m = Mood.Happy; m <= Mood.Overwhelmed; m++)
                Assert.True(seen.Add(Draw(new CreatureView { Kind = kind, Mood = m, Load = 50 })));
            Assert.True(seen.Add(Draw(new CreatureView { Kind = kind, Asleep = true })));
            Assert.True(seen.Add(Draw(new CreatureView { Kind = kind, Startled = true, StartleAge = 0.2 })));
        }
        Assert.NotEqual(Draw(new CreatureView { Load = 42 }, true), Draw(new CreatureView { Load = 97 }, true));
    }

    [Fact]
    public void TheCreaturesFollowTheTaskbarTheme()
    {
        const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Personalize))
        {
            try
            {
                key.SetValue("SystemUsesLightTheme", 1, RegistryValueKind.DWord);
                Assert.True(Probe.TaskbarUsesLightTheme());
                key.SetValue("SystemUsesLightTheme", 0, RegistryValueKind.DWord);
                Assert.False(Probe.TaskbarUsesLightTheme());
            }
            finally
            {
                // Runs even when an assertion fails. The false argument stops DeleteValue from
                // throwing if the value is already gone.
                key.DeleteValue("SystemUsesLightTheme", false);
            }
        }
        // With the value removed, the probe must report a dark taskbar.
        Assert.False(Probe.TaskbarUsesLightTheme());
        Assert.NotEqual(Draw(new CreatureView { LightTheme = true }), Draw(new CreatureView()));
        Assert.NotEqual(Draw(new CreatureView { Load = 42, LightTheme = true }, true), Draw(new CreatureView { Load = 42 }, true));
    }

    [Fact]
    public void EachStateHasItsOwnFeelingAndWords()
    {
        var feelings = new HashSet<string>();
        for (Mood m = Mood.Happy; m <= Mood.Overwhelmed; m++)
            Assert.True(feelings.Add(Phrases.Feeling(CreatureKind.Cpu, m, false, false)));
        Assert.True(feelings.Add(Phrases.Feeling(CreatureKind.Cpu, Mood.Happy, true, false)));
        Assert.True(feelings.Add(Phrases.Feeling(CreatureKind.Cpu, Mood.Happy, false, true)));
        Assert.NotEqual(Phrases.Feeling(CreatureKind.Cpu, Mood.Busy, false, false), Phrases.Feeling(CreatureKind.Ram, Mood.Busy, false, false));

        // A load of 42.4 is expected to appear as "42%" in the title.
        string title = Phrases.Title(CreatureKind.Ram, 42.4, Mood.Busy, false, false);
        Assert.Contains("램이", title);
        Assert.Contains("42%", title);
        Assert.NotEmpty(Phrases.Lines(CreatureKind.Cpu, Mood.Strained, false, false));
        foreach (BrainEvent ev in new[] { BrainEvent.FellAsleep, BrainEvent.WokeUp, BrainEvent.GotStressed })
            Assert.Contains(Phrases.Pick(Phrases.EventLines(CreatureKind.Cpu, ev, Mood.Strained)), Phrases.EventLines(CreatureKind.Cpu, ev, Mood.Strained));
    }
}
