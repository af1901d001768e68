using System;
using System.Collections.Generic;
using System.Drawing;

namespace TaskbarCreatures
{
    // Pure geometry: which window to put over which taskbar, where each
    // creature's body and its words go inside it, and where a drag is
    // allowed to get to. Kept apart from the blit code so the shape is
    // decided here and the bytes are drawn there.
    public sealed class CreatureLayout
    {
        public Rectangle Window;    // screen pixels
        public Rectangle[] Art = new Rectangle[2];
        public Rectangle[] Labels = new Rectangle[2];
        public int Thickness;
        public bool Horizontal;     // bar along x (top / bottom edge)
        public double EffectiveOffset; // distance left of the tray after clamping, in thicknesses
        public bool LabelsDropped;  // words were shown, did not fit, went away
        public bool Blocked;        // no free span between the buttons to stand in

        // Which brain does a client point belong to? The whole footprint
        // counts - a tap on a number is a tap on what the number is about.
        public int HitIndex(Point client)
        {
            // The creatures never overlap, so the first match is the only match.
            for (int i = 0; i < 2; i++)
                if (Rectangle.Union(Art[i], Labels[i]).Contains(client))
                    return i;
            return -1;
        }
    }

    public static class LayoutCalc
    {
        // Which edge this bar is on: the bar's own proportions decide
        // whether it runs horizontally, its center decides which side.
        public static TaskbarEdge EdgeOf(Rectangle bar, Rectangle screen)
        {
            // A square bar counts as horizontal. Ties at the screen's midpoint go to Bottom or
            // Right.
            if (bar.Width >= bar.Height)
                return bar.Top + bar.Height / 2 >= screen.Top + screen.Height / 2 ? TaskbarEdge.Bottom : TaskbarEdge.Top;
            return bar.Left + bar.Width / 2 >= screen.Left + screen.Width / 2 ? TaskbarEdge.Right : TaskbarEdge.Left;
        }

        public static bool IsHorizontal(TaskbarEdge e) { return e == TaskbarEdge.Bottom || e == TaskbarEdge.Top; }

        public static bool TaskbarShown(TaskbarInfo bar)
        {
            Rectangle vis = Rectangle.Intersect(bar.Bounds, bar.Screen);
            bool horiz = IsHorizontal(bar.Edge);
            int thick = horiz ? bar.Bounds.Height : bar.Bounds.Width;
            int shown = horiz ? vis.Height : vis.Width;
            // At least 60% of the thickness must be on screen. For example, a 48 px bar needs 29
            // px visible, so an auto-hidden bar that has slid away counts as hidden.
            return thick > 0 && shown >= thick * 0.6;
        }

        public static CreatureLayout Compute(TaskbarInfo bar, bool labels, double offset)
        {
            return Compute(bar, labels, offset, null);
        }

        public static CreatureLayout Compute(TaskbarInfo bar, bool labels, double offset, Rectangle[] buttons)
        {
            // First with labels as asked, then without them. If neither fits, the first attempt is
            // returned marked Blocked.
            bool fits;
            CreatureLayout l = ComputeOnce(bar, labels, offset, buttons, out fits);
            if (fits)
                return l;

            if (labels)
            {
                CreatureLayout l2 = ComputeOnce(bar, false, offset, buttons, out fits);
                if (fits)
                {
                    l2.LabelsDropped = true;
                    return l2;
                }
            }

            l.Blocked = true;
            return l;
        }

        static CreatureLayout ComputeOnce(TaskbarInfo bar, bool labels, double offset, Rectangle[] buttons, out bool fits)
        {
            Rectangle a = Rectangle.Intersect(bar.Bounds, bar.Screen);
            // A bar lying wholly off its screen falls back to its own bounds.
            if (a.Width <= 0 || a.Height <= 0)
                a = bar.Bounds;
            bool horizontal = IsHorizontal(bar.Edge);
            // Never under 16 px, so the art and gaps keep a usable size even on a very thin bar.
            int thickness = Math.Max(16, horizontal ? bar.Bounds.Height : bar.Bounds.Width);
            // A NaN or infinite saved offset behaves like 0, which means next to the tray.
            if (double.IsNaN(offset) || double.IsInfinity(offset))
                offset = 0;

            var l = new CreatureLayout();
            l.Thickness = thickness;
            l.Horizontal = horizontal;

            // Space between the two creatures, and between the strip and
            // the tray.
            int gap = Math.Max(2, (int)Math.Round(thickness * 0.1));
            int trayGap = Math.Max(2, (int)Math.Round(thickness * 0.15));

            Rectangle tray = Rectangle.Intersect(bar.Tray, a);
            bool trayUsable = tray.Width > 0 && tray.Height > 0;

            if (horizontal)
            {
                // For thickness 40: labelExtent 31, groupExtent 71, gap 4, length 146 and trayGap
                // 6.
                int labelExtent = labels ? (int)Math.Round(thickness * 0.78) : 0;
                int groupExtent = thickness + labelExtent;
                int length = groupExtent * 2 + gap;

                // The strip ends just left of the tray when the tray leaves
                // room for it; otherwise a few thicknesses from the bar's end.
                int end0 = (trayUsable && tray.Left > a.Left + length ? tray.Left : a.Right - 4 * thickness) - trayGap;
                int end = end0 - (int)Math.Round(offset * thickness);
                // Clamped so the strip never passes end0 toward the tray and never runs past the
                // bar's start. The offset therefore stays at 0 or above.
                end = Math.Min(end0, Math.Max(a.Left + length, end));
                end = AvoidButtons(end, length, a.Left, end0, buttons, a, true, gap, out fits);
                l.Window = new Rectangle(end - length, bar.Bounds.Top, length, thickness);
                // Taken from the final end, so it already includes the clamping and any move
                // around buttons.
                l.EffectiveOffset = (end0 - end) / (double)thickness;

                for (int i = 0; i < 2; i++)
                {
                    // Window-relative positions: art, then its label, then the gap, then the
                    // second group.
                    int start = i * (groupExtent + gap);
                    l.Art[i] = new Rectangle(start, 0, thickness, thickness);
                    l.Labels[i] = new Rectangle(start + thickness, 0, labelExtent, thickness);
                }
            }
            else
            {
                // Vertical bars are narrow, so labels take less of the length here than on
                // horizontal bars.
                int labelExtent = labels ? (int)Math.Round(thickness * 0.42) : 0;
                int groupExtent = thickness + labelExtent;
                int length = groupExtent * 2 + gap;

                int end0 = (trayUsable && tray.Top > a.Top + length ? tray.Top : a.Bottom - 4 * thickness) - trayGap;
                int end = end0 - (int)Math.Round(offset * thickness);
                end = Math.Min(end0, Math.Max(a.Top + length, end));
                end = AvoidButtons(end, length, a.Top, end0, buttons, a, false, gap, out fits);
                l.Window = new Rectangle(bar.Bounds.Left, end - length, thickness, length);
                l.EffectiveOffset = (end0 - end) / (double)thickness;

                for (int i = 0; i < 2; i++)
                {
                    int start = i * (groupExtent + gap);
                    l.Art[i] = new Rectangle(0, start, thickness, thickness);
                    l.Labels[i] = new Rectangle(0, start + thickness, thickness, labelExtent);
                }
            }
            return l;
        }

        // Moves the strip's end to the nearest place where the whole strip
        // lies in a free span between the bar's buttons. fits is false when
        // no span in [lo, hi] is long enough.
        static int AvoidButtons(int desiredEnd, int length, int lo, int hi, Rectangle[] buttons,
            Rectangle band, bool horizontal, int pad, out bool fits)
        {
            fits = true;
            if (buttons == null || buttons.Length == 0)
                return desiredEnd;

            int bandLength = horizontal ? band.Width : band.Height;
            var blocked = new List<int[]>();
            foreach (Rectangle button in buttons)
            {
                // Each button's blocked interval is widened by pad on both sides, so the strip
                // keeps a gap from it.
                Rectangle r = Rectangle.Intersect(button, band);
                if (r.Width <= 0 || r.Height <= 0)
                    continue;
                int from = horizontal ? r.Left : r.Top;
                int to = horizontal ? r.Right : r.Bottom;
                // Something half as long as the bar is not a button.
                if (to - from < bandLength / 2)
                    blocked.Add(new[] { from - pad, to + pad });
            }
            if (blocked.Count == 0)
                return desiredEnd;
            // Sorted by start, so free spans can be walked in one pass.
            blocked.Sort((x, y) => x[0].CompareTo(y[0]));

            int best = desiredEnd;
            long bestDistance = long.MaxValue;
            // The free spans are the stretches between the blocked intervals, clipped to [lo, hi].
            int spanStart = lo;
            for (int n = 0; n <= blocked.Count && spanStart < hi; n++)
            {
                int spanEnd = n < blocked.Count ? Math.Min(hi, blocked[n][0]) : hi;
                if (spanEnd - spanStart >= length)
                {
                    // The end closest to desiredEnd that still leaves the whole strip inside this
                    // span.
                    int end = Math.Max(spanStart + length, Math.Min(spanEnd, desiredEnd));
                    long distance = Math.Abs((long)end - desiredEnd);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = end;
                    }
                }
                // Max, because an earlier interval can reach past a later one when they overlap.
                if (n < blocked.Count)
                    spanStart = Math.Max(spanStart, blocked[n][1]);
            }
            // The distance stays at MaxValue only when no span was long enough.
            fits = bestDistance != long.MaxValue;
            return best;
        }
    }
}
