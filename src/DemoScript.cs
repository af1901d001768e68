using System;

namespace TaskbarCreatures
{
    // Scripted loads and idle time for --demo: with the demo's 3-second
    // sleep time, one minute walks both creatures through every mood, a
    // stressed rise, falling asleep, waking by activity and waking by the
    // user's return, then starts over.
    internal sealed class DemoScript
    {
        const double Cycle = 60;

        /// <summary>
        /// From each row's second on: CPU load, RAM load, and the second the user went away
        /// (-1 while the user is there).
        /// </summary>
        static readonly double[][] Script =
        {
            new double[] { 0, 5, 40, -1 },
            new double[] { 4, 28, 60, -1 },
            new double[] { 8, 50, 78, -1 },
            new double[] { 12, 75, 89, -1 },   // a stressed rise
            new double[] { 16, 100, 97, -1 },
            new double[] { 20, 10, 55, -1 },   // calming down
            new double[] { 24, 5, 55, 24 },    // the user leaves: both fall asleep
            new double[] { 36, 80, 72, 24 },   // new activity wakes them
            new double[] { 40, 5, 55, 24 },    // asleep again
            new double[] { 50, 5, 55, -1 },    // the user is back
        };

        public void Sample(double now, out double cpu, out double ram, out double idle)
        {
            double t = now % Cycle;
            if (t < 0)
                t += Cycle;
            double[] row = Script[0];
            foreach (double[] r in Script)
                if (r[0] <= t)
                    row = r;
            cpu = row[1];
            ram = row[2];
            idle = row[3] < 0 ? 0 : t - row[3];
        }
    }
}
