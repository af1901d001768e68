/*
 * A background thread asks UI Automation for every button under the Shell_TrayWnd window and
 * publishes their rounded bounding boxes as a fresh array. Buttons returns the latest array under
 * a lock. Poke cuts the wait short to force an early rescan. Dispose ends the loop once any scan
 * in progress finishes.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Automation;

namespace TaskbarCreatures
{
    /// <summary>
    /// Takes stock of the buttons sitting in the taskbar right now, so the creatures can lie on top of them.
    /// Runs on its own thread, rescanning every few seconds or as soon as it is poked.
    /// </summary>
    internal sealed class TaskbarScanner : IDisposable
    {
        private const int IntervalMs = 3000;
        private volatile bool stopped;
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly object gate = new object();
        /// <summary>
        /// Each scan swaps in a new array rather than editing this one, and it starts empty so
        /// Buttons is never null before the first scan.
        /// </summary>
        private Rectangle[] latest = new Rectangle[0];

        public TaskbarScanner()
        {
            var t = new Thread(Loop) { IsBackground = true, Name = "taskbar-scan" };
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
        }

        public Rectangle[] Buttons { get { lock (gate) return latest; } }

        private void Loop()
        {
            while (!stopped)
            {
                try
                {
                    var scanned = Scan();
                    lock (gate) latest = scanned;
                }
                catch (Exception) { /* one bad enumeration mustn't kill the loop */ }
                // Waits up to 3000 ms and returns early when Poke or Dispose sets the event;
                // several pokes during a scan collapse into one rescan.
                wake.WaitOne(IntervalMs);
            }
        }

        private static Rectangle[] Scan()
        {
            var tray = Native.FindWindow("Shell_TrayWnd", null);
            // With no taskbar window the result is empty, replacing any earlier buttons.
            if (tray == IntPtr.Zero) return new Rectangle[0];
            var root = AutomationElement.FromHandle(tray);
            var cr = new CacheRequest();
            cr.Add(AutomationElement.BoundingRectangleProperty);
            // Mode None caches only the bounding rectangle, so the loop below reads it through
            // Cached without live element references.
            cr.AutomationElementMode = AutomationElementMode.None;
            AutomationElementCollection buttons;
            using (cr.Activate())
                buttons = root.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));

            var list = new System.Collections.Generic.List<Rectangle>();
            foreach (AutomationElement e in buttons)
            {
                var r = e.Cached.BoundingRectangle;
                if (r.IsEmpty || r.Width <= 0 || r.Height <= 0) continue;
                // Floors the origin and rounds the size up: X 10.4, width 20.2 becomes X 10, width
                // 21.
                list.Add(new Rectangle((int)Math.Floor(r.X), (int)Math.Floor(r.Y),
                                       (int)Math.Ceiling(r.Width), (int)Math.Ceiling(r.Height)));
            }
            return list.ToArray();
        }

        public void Poke() { wake.Set(); }

        public void Dispose()
        {
            // Set before waking the thread, so the woken loop sees the flag and exits.
            stopped = true;
            wake.Set();
        }
    }
}
