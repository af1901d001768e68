using System.Globalization;

namespace TaskbarCreatures
{
    // The command line: [--demo] [--sleep-after SECONDS] [--idle-file PATH].
    internal sealed class Options
    {
        public bool Demo;
        /// <summary>Zero when absent, so the saved setting applies.</summary>
        public double SleepAfterSeconds;
        /// <summary>Null when absent, so the user's own input decides idleness.</summary>
        public string IdleFile;

        public static Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                // Unknown arguments are ignored, and so is a value that is not a positive number.
                double seconds;
                if (args[i] == "--demo")
                    o.Demo = true;
                else if (args[i] == "--sleep-after" && i + 1 < args.Length)
                {
                    if (double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds > 0 && !double.IsInfinity(seconds))
                        o.SleepAfterSeconds = seconds;
                }
                else if (args[i] == "--idle-file" && i + 1 < args.Length)
                    o.IdleFile = args[++i];
            }
            return o;
        }
    }
}
