/*
 * Drives CreatureBrain, MoodScale, StatusLine and DemoScript directly, with chosen times and loads
 * and no window. Update is called here with a time in seconds, a load in percent, an idle value
 * and a sleep threshold. The tests check the mood, sleep, startle and stress rules through its
 * results.
 */
using System.Collections.Generic;
using TaskbarCreatures;
using Xunit;

public class BrainTests
{
    [Fact]
    public void SensingTurnsLoadsIntoMoodsWithHysteresis()
    {
        CreatureBrain cpu = new CreatureBrain(CreatureKind.Cpu);
        // A first CPU reading of 40 lands in Busy.
        cpu.Update(0, 40, 0, 300);
        Assert.Equal(Mood.Busy, cpu.Mood);
        // 32 is inside the margin below 35, so the mood holds; a reading that can't be taken
        // repeats the last one.
        MoodScale scale = MoodScale.For(CreatureKind.Cpu);
        Assert.Equal(Mood.Busy, scale.Next(Mood.Busy, 32));
        // At 30.9 the reading is past the margin, so the mood drops to Calm.
        Assert.Equal(Mood.Calm, scale.Next(Mood.Busy, 30.9));
        // A single reading can jump several moods, from Happy straight to Overwhelmed.
        Assert.Equal(Mood.Overwhelmed, scale.Next(Mood.Happy, 90));
        // A NaN reading leaves RawLoad at the previous 40.
        cpu.Update(1, double.NaN, 0, 300);
        Assert.Equal(40, cpu.RawLoad);
    }

    [Fact]
    public void SleepNeedsAnIdleUserAndACalmMachineAndWakingStartles()
    {
        CreatureBrain cpu = new CreatureBrain(CreatureKind.Cpu);
        cpu.Update(0, 5, 0, 20);
        // The same idle value does not bring sleep at 19 s but does at 20 s.
        Assert.Equal(BrainEvent.None, cpu.Update(19, 5, 25, 20));
        Assert.Equal(BrainEvent.FellAsleep, cpu.Update(20, 5, 25, 20));
        Assert.Equal("asleep", cpu.StateToken(20));
        // The user coming back wakes it with a startle that lasts 1.6 s.
        Assert.Equal(BrainEvent.WokeUp, cpu.Update(21, 5, 0, 20));
        Assert.Equal("startled", cpu.StateToken(22));
        // Woken at 21 s, the creature is still startled at 22 s and awake again at 22.6 s, 1.6 s
        // later.
        Assert.Equal("awake", cpu.StateToken(22.6));

        // RAM wakes on movement, not on a steady high level.
        CreatureBrain ram = new CreatureBrain(CreatureKind.Ram);
        // A steady 80 lets the RAM creature sleep; the jump to 92 then wakes it.
        ram.Update(0, 80, 0, 3);
        ram.Update(3, 80, 10, 3);
        Assert.True(ram.Asleep);
        Assert.Equal(BrainEvent.WokeUp, ram.Update(4, 92, 10, 3));
    }

    [Fact]
    public void OnlyARiseToStrainedOrAboveIsStress()
    {
        CreatureBrain cpu = new CreatureBrain(CreatureKind.Cpu);
        cpu.Update(0, 5, 0, 300);
        // Going from 5 to 100 in one step only reaches Busy. Two more readings at 100 bring
        // Strained and the one GotStressed event.
        Assert.Equal(BrainEvent.None, cpu.Update(1, 100, 0, 300));
        Assert.Equal(Mood.Busy, cpu.Mood);
        cpu.Update(2, 100, 0, 300);
        Assert.Equal(BrainEvent.GotStressed, cpu.Update(3, 100, 0, 300));
        Assert.Equal(Mood.Strained, cpu.Mood);
    }

    [Fact]
    public void StatusLineCarriesBothCreatures()
    {
        CreatureBrain cpu = new CreatureBrain(CreatureKind.Cpu), ram = new CreatureBrain(CreatureKind.Ram);
        cpu.Update(0, 42.5, 0, 300);
        ram.Update(0, 40, 0, 300);
        // The CPU's 42.5 prints as 42, and each creature's part carries load, mood and state.
        Assert.Equal("TaskbarCreatures|cpu=42|Busy|awake|ram=40|Happy|awake", StatusLine.Format(cpu, ram, 0));
    }

    [Fact]
    public void DemoShowsEveryMoodSleepAndWakeWithinAMinute()
    {
        DemoScript demo = new DemoScript();
        CreatureBrain[] brains = { new CreatureBrain(CreatureKind.Cpu), new CreatureBrain(CreatureKind.Ram) };
        var seen = new HashSet<string>();
        // Sixty-two one-second steps with a threshold of 3; every listed mood and event must
        // appear for both kinds.
        for (int now = 0; now < 62; now++)
        {
            double cpu, ram, idle;
            demo.Sample(now, out cpu, out ram, out idle);
            foreach (CreatureBrain b in brains)
            {
                seen.Add(b.Kind + " " + b.Update(now, b.Kind == CreatureKind.Cpu ? cpu : ram, idle, 3));
                seen.Add(b.Kind + " " + b.Mood);
            }
        }
        foreach (string kind in new[] { "Cpu", "Ram" })
            foreach (string what in new[] { "Happy", "Calm", "Busy", "Strained", "Overwhelmed", "GotStressed", "FellAsleep", "WokeUp" })
                Assert.Contains(kind + " " + what, seen);
    }
}
