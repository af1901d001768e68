using System;
using System.Globalization;

namespace TaskbarCreatures
{
    /// <summary>
    /// Hysteresis needed to drop back down a level. CPU usage wanders by
    /// whole percentage points; without a margin a mood threshold turns
    /// it into a flicker, which for a cat means flickering ears.
    /// </summary>
    public sealed class MoodScale
    {
        /// <summary>
        /// Entry i is the load at which the mood rises from level i to level i+1, so four entries
        /// cover the levels 0 to 4.
        /// </summary>
        private readonly double[] starts;
        private readonly double margin;

        public MoodScale(double[] starts, double margin)
        {
            if (starts == null || starts.Length != 4)
            {
                throw new ArgumentException("need 4 thresholds");
            }
            for (int i = 1; i < starts.Length; i++)
            {
                if (starts[i] <= starts[i - 1])
                {
                    throw new ArgumentException("thresholds must ascend");
                }
            }
            // Copied so that later changes to the caller's array can't move the thresholds.
            this.starts = (double[])starts.Clone();
            this.margin = margin;
        }

        /// <summary>CPU and RAM read very differently when healthy, so they
        /// don't share a scale.</summary>
        public static MoodScale For(CreatureKind kind)
        {
            return kind == CreatureKind.Cpu
                ? new MoodScale(new double[] { 15, 35, 60, 85 }, 4)
                : new MoodScale(new double[] { 50, 70, 85, 93 }, 2);
        }

        public double Start(Mood mood)
        {
            // Happy has no entry in starts. Every other mood begins at the threshold that lifted
            // it there.
            return mood == Mood.Happy ? 0 : starts[(int)mood - 1];
        }

        public Mood Next(Mood current, double load)
        {
            int i = (int)current;
            // A mood rises on the bare threshold, and several levels can be climbed in one call if
            // the smoothed load jumps.
            while (i < 4 && load >= starts[i])
            {
                i++;
            }
            // Dropping back needs the load to be a margin below the threshold. For example, CPU at
            // level 2 (entered at 35, margin 4) stays there at 32 and drops to level 1 at 30.9.
            while (i > 0 && load < starts[i - 1] - margin)
            {
                i--;
            }
            return (Mood)i;
        }
    }

    /// <summary>Exponential moving average.</summary>
    public sealed class Smoother
    {
        private readonly double alpha;
        private bool primed;
        public double Value { get; private set; }

        public Smoother(double alpha)
        {
            this.alpha = alpha;
        }

        /// <summary>
        /// Seeds on the first sample instead of climbing from zero, so a
        /// box already at 60% opens at 60%, not after ten seconds.
        /// </summary>
        public double Push(double sample)
        {
            if (!primed)
            {
                Value = sample;
                primed = true;
            }
            else
            {
                // With alpha 0.35, a value of 20 followed by samples of 60 gives 34, then 43.1.
                Value += alpha * (sample - Value);
            }
            return Value;
        }
    }

    /// <summary>
    /// One creature's mood machine, with no window and no timer.
    /// </summary>
    public sealed class CreatureBrain
    {
        /// <summary>Long enough to play, short enough to stay out of the way.</summary>
        public const double StartleSeconds = 1.6;
        public const double MaxCalmNeeded = 60;
        private readonly MoodScale scale;
        private readonly Smoother smoother;
        private readonly double restBelow;
        private readonly double wakeAt;
        /// <summary>
        /// Time at which Activity last reached restBelow while awake, or at which the creature
        /// woke.
        /// </summary>
        private double calmSince;
        /// <summary>
        /// The load that RAM Activity is measured against.
        /// </summary>
        private double anchor;
        private bool started;

        public CreatureKind Kind { get; private set; }
        /// <summary>Smoothed, 0-100.</summary>
        public double Load { get; private set; }
        public double RawLoad { get; private set; }
        public Mood Mood { get; private set; }
        public bool Asleep { get; private set; }
        public double StartledAt { get; private set; }

        public CreatureBrain(CreatureKind kind)
        {
            Kind = kind;
            scale = MoodScale.For(kind);
            smoother = new Smoother(kind == CreatureKind.Cpu ? 0.35 : 0.5);
            // Staying awake takes less than waking up. The CPU keeps a nap off at 35 but needs 50
            // to end one. For RAM the figures are 2 and 5 points of movement.
            restBelow = kind == CreatureKind.Cpu ? 35 : 2;
            wakeAt = kind == CreatureKind.Cpu ? 50 : 5;
            // Negative infinity keeps IsStartled false until the first wake-up.
            StartledAt = double.NegativeInfinity;
            Mood = Mood.Happy;
        }

        public bool IsStartled(double now)
        {
            // The startle window is [StartledAt, StartledAt + 1.6). A time before StartledAt does
            // not count.
            return now >= StartledAt && (now - StartledAt) < StartleSeconds;
        }

        /// <summary>
        /// For the CPU that is its absolute level. For RAM it is not: a
        /// steady high reading says nothing about whether anyone is using
        /// the machine, so what counts is how far the level has MOVED since
        /// it last settled.
        /// </summary>
        public double Activity
        {
            get { return Kind == CreatureKind.Cpu ? Load : Math.Abs(Load - anchor); }
        }

        public BrainEvent Update(double now, double rawLoad, double userIdleSeconds, double sleepAfterSeconds)
        {
            // A NaN or infinite reading repeats the last accepted raw value, which is 0 before any
            // reading.
            if (double.IsNaN(rawLoad) || double.IsInfinity(rawLoad))
            {
                rawLoad = RawLoad;
            }
            RawLoad = Math.Max(0, Math.Min(100, rawLoad));
            Load = smoother.Push(RawLoad);

            Mood before = Mood;
            Mood = scale.Next(Mood, Load);

            if (!started)
            {
                started = true;
                calmSince = now;
                anchor = Load;
                before = Mood; // the first reading is not a change of mood
            }

            BrainEvent ev = BrainEvent.None;

            if (Asleep)
            {
                // Waking takes either the user coming back or enough activity. The startle, calm
                // clock and anchor all restart at this moment.
                if (userIdleSeconds < sleepAfterSeconds || Activity >= wakeAt)
                {
                    Asleep = false;
                    // waking up plays the startle
                    StartledAt = now;
                    calmSince = now;
                    anchor = Load;
                    ev = BrainEvent.WokeUp;
                }
            }
            else
            {
                // Any activity at restBelow restarts the calm clock. For RAM, re-anchoring means
                // that only movement after this point counts.
                if (Activity >= restBelow)
                {
                    calmSince = now;
                    anchor = Load;
                }
                // The machine must have been calm for as long as the user
                // has to be away, but never for more than a minute.
                double calmNeeded = Math.Min(sleepAfterSeconds, MaxCalmNeeded);
                // A sleepAfterSeconds of 300 needs 60 s of calm; a value of 20 needs 20 s.
                if (userIdleSeconds >= sleepAfterSeconds && (now - calmSince) >= calmNeeded)
                {
                    Asleep = true;
                    anchor = Load; // activity is measured from where the nap began
                    ev = BrainEvent.FellAsleep;
                }
            }

            // Each tick reports at most one event, and falling asleep or waking takes precedence.
            // A rise is reported only when it lands at Strained or above.
            if (ev == BrainEvent.None && !Asleep && Mood > before && Mood >= Mood.Strained)
            {
                ev = BrainEvent.GotStressed;
            }

            return ev;
        }

        public string StateToken(double now)
        {
            if (Asleep)
            {
                return "asleep";
            }
            return IsStartled(now) ? "startled" : "awake";
        }
    }

    /// <summary>Both creatures' state on one line.</summary>
    public static class StatusLine
    {
        public const string Prefix = "TaskbarCreatures|";

        public static string Format(CreatureBrain cpu, CreatureBrain ram, double now)
        {
            return Prefix + Part("cpu", cpu, now) + "|" + Part("ram", ram, now);
        }

        private static string Part(string name, CreatureBrain b, double now)
        {
            // Math.Round sends halves to even (42.5 gives 42). The invariant culture keeps the
            // number free of locale formatting. Sample output:
            // TaskbarCreatures|cpu=42|Happy|awake|ram=40|Happy|asleep.
            return name + "=" + Math.Round(b.Load).ToString(CultureInfo.InvariantCulture)
                + "|" + b.Mood + "|" + b.StateToken(now);
        }
    }
}
