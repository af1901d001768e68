/*
 * Renders one creature into an art box and its load percentage into a label box, working only from
 * a CreatureView and the time it carries. DrawCreature picks the mood colour and sets a transform
 * that spans the art with 100 units, with the feet at the origin. It then hands the cat or ram
 * body, the face and the sleep or startle marks to private helpers that draw in those units. Thick
 * and Blob build outlined shapes by laying a wider edge pen under a fill, and Mix blends colours.
 * Every change to Graphics sits between Save and Restore, so the caller's state comes back
 * unchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;

namespace TaskbarCreatures
{
    /// <summary>Draws a creature and its number as a pure function of the view.</summary>
    internal static class Painter
    {
        // The five moods, then sleep.
        static readonly Color[] Moods =
        {
            Color.FromArgb(70, 190, 105), Color.FromArgb(70, 150, 235), Color.FromArgb(240, 185, 35),
            Color.FromArgb(248, 120, 40), Color.FromArgb(232, 55, 60), Color.FromArgb(160, 135, 225),
        };
        /// <summary>
        /// Outlines, eyes and light-theme text use this dark ink, and the ram's legs blend toward
        /// it.
        /// </summary>
        static readonly Color Ink = Color.FromArgb(36, 34, 46);
        // Only the UI thread draws, so shared brushes are safe.
        static readonly SolidBrush InkFill = new SolidBrush(Ink), Pink = new SolidBrush(Color.FromArgb(150, 255, 100, 130)),
            Wet = new SolidBrush(Color.FromArgb(90, 170, 250));

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter arcs, where d is the corner
        /// diameter. For example, w=20, h=10, r=8 clamps r to 5, so d=10 and the short ends become
        /// half circles; the 0.01 floor keeps r=0 from producing empty arcs.
        /// </summary>
        public static GraphicsPath RoundRect(float x, float y, float w, float h, float r)
        {
            GraphicsPath p = new GraphicsPath();
            // Past half the short side the arcs would fold over.
            float d = 2 * Math.Max(0.01f, Math.Min(r, Math.Min(w, h) / 2));
            p.AddArc(x, y, d, d, 180, 90);
            p.AddArc(x + w - d, y, d, d, 270, 90);
            p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            p.AddArc(x, y + h - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// Uses index 5 when asleep and otherwise the mood clamped to 0-4, so an out-of-range mood
        /// value still maps to a colour.
        /// </summary>
        public static Color Accent(Mood mood, bool asleep)
        {
            return Moods[asleep ? 5 : Math.Max(0, Math.Min(4, (int)mood))];
        }

        public static void DrawCreature(Graphics g, Rectangle art, CreatureView v)
        {
            // An empty art box draws nothing and leaves g untouched.
            if (art.Width <= 0 || art.Height <= 0)
                return;
            GraphicsState saved = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // 100 units span the art; lines stay at least a pixel wide.
            float s = Math.Min(art.Width, art.Height) / 100f;
            // l is the load scaled to 0..1. k falls from 1 at the startle to 0 once StartleSeconds
            // have passed, and it fades both the hops and the mark.
            double t = v.Time, l = Math.Max(0, Math.Min(1, v.Load / 100)), age = v.StartleAge, k = 1 - age / CreatureBrain.StartleSeconds;
            // A startle animates only while awake and inside its window; a negative age or a k of
            // zero or less means no jump.
            bool jump = v.Startled && !v.Asleep && age >= 0 && k > 0;
            // Asleep, sy stretches the height by up to 5% on a 4-second breath, and the x scale
            // below is 2 - sy, so the width narrows as the height grows.
            float sway = Swing(t, l), sy = v.Asleep ? 1 + 0.05f * (float)Math.Sin(t * Math.PI / 2) : 1;
            // Bob with the load; a startle's hops die out with it.
            float lift = v.Asleep ? 0 : jump ? (float)(18 * Math.Abs(Math.Sin(Math.PI * age / 0.5)) * k * k) : (float)(1 + 4 * l) * (0.5f + 0.5f * sway);
            // Only an awake Overwhelmed creature shakes: a fast sideways jitter of up to 1.6
            // units.
            float dx = !v.Asleep && v.Mood == Mood.Overwhelmed ? 1.6f * (float)Math.Sin(t * 44) : 0;
            // Feet at y = 0: a breath squashes toward the ground.
            g.TranslateTransform(art.X + art.Width / 2f + dx * s, art.Y + art.Height / 2f + (47 - lift) * s);
            g.ScaleTransform(s * (2 - sy), s * sy);

            Color acc = Accent(v.Mood, v.Asleep);
            bool cat = v.Kind == CreatureKind.Cpu;
            // A dark edge on a light bar, a deep shade of the body on a dark one.
            using (Pen edge = new Pen(v.LightTheme ? Ink : Mix(acc, Color.Black, 0.6f), 2 * Math.Max(1f / s, 2.4f)))
            using (Pen ink = new Pen(Ink, Math.Max(0.9f / s, 2.6f)))
            {
                edge.LineJoin = ink.LineJoin = LineJoin.Round;
                ink.StartCap = ink.EndCap = LineCap.Round;
                // The cat's tail swings on a clock 0.4 s ahead of the body; a sleeping ram gets
                // zero sway, so its legs stay still.
                if (cat)
                    Cat(g, v.Asleep, acc, edge, ink, Swing(t + 0.4, l));
                else
                    Ram(g, acc, edge, v.Asleep ? 0 : sway);
                // The cat's eyes sit higher (y -49) and wider apart (gap 11) than the ram's (y
                // -45, gap 8).
                Face(g, v.Asleep ? 5 : jump ? 6 : (int)v.Mood, t, cat ? -49 : -45, cat ? 11 : 8, ink);
                for (int i = 0; v.Asleep && i < 2; i++)
                {
                    // Two z's rise and fade.
                    float p = (float)((t / 2.6 + i * 0.5) % 1), z = 5 + 4 * p, x = 22 + 16 * p, y = -62 - 22 * p;
                    // The alpha follows sin(pi p): invisible at both ends of the rise and opaque
                    // midway.
                    int a = (int)(255 * Math.Sin(Math.PI * p));
                    ink.Color = v.LightTheme ? Color.FromArgb(a, 100, 70, 180) : Color.FromArgb(a, 210, 195, 255);
                    // The four points trace the z: top bar, diagonal, bottom bar.
                    g.DrawLines(ink, new[] { P(x, y), P(x + z, y), P(x, y + z), P(x + z, y + z) });
                }
                if (jump)
                {
                    // A red "!" reads on either bar.
                    ink.Color = Color.FromArgb((int)(255 * k), 240, 70, 50);
                    // The ink pen is reused here; its earlier colour and width changes stay local
                    // because this method owns the pen.
                    ink.Width = 6;
                    g.DrawLine(ink, -30, -88, -33, -75);
                    // A stroke of almost no length, with the round caps set above, leaves just the
                    // dot.
                    g.DrawLine(ink, -34.4f, -67, -34.6f, -67);
                }
            }
            g.Restore(saved);
        }

        // Fixed tempos cross-faded by load: a load-driven frequency would jump in phase.
        static float Swing(double t, double l)
        {
            // At l = 0.5 each tempo contributes half; at 0 only the slow one plays, and at 1 only
            // the fast one.
            return (float)((1 - l) * Math.Sin(t * 2.8) + l * Math.Sin(t * 15));
        }

        /// <summary>
        /// The tail is drawn first so the body hides its root. Body, ears, head and paws then go
        /// into one winding path, so Blob outlines their union once. Awake, the tail curls up with
        /// the swing; asleep, it lies along the ground.
        /// </summary>
        static void Cat(Graphics g, bool asleep, Color acc, Pen edge, Pen ink, float tail)
        {
            Color body = Mix(acc, Color.White, 0.35f);
            Thick(g, edge, body, 7, P(12, -8), P(34, -10), asleep ? P(38, -5) : P(36 + 6 * tail, -42));
            using (GraphicsPath p = new GraphicsPath(FillMode.Winding))
            {
                p.AddEllipse(-20, -34, 40, 34);
                p.AddPolygon(new[] { P(-28, -54), P(-24, -80), P(-7, -67) });
                p.AddPolygon(new[] { P(28, -54), P(24, -80), P(7, -67) });
                p.AddEllipse(-30, -70, 60, 46);
                p.AddEllipse(-15, -7, 12, 7);
                p.AddEllipse(3, -7, 12, 7);
                Blob(g, p, body, edge);
            }
            g.FillPolygon(Pink, new[] { P(-2.5f, -43), P(2.5f, -43), P(0, -40) });
            // Ears and whiskers use thinner ink. The width is divided back afterwards because Face
            // draws with the same pen next.
            ink.Width *= 0.6f;
            for (int x = -1; x <= 1; x += 2)
            {
                // x is -1 and then 1, which mirrors each ear and each set of whiskers.
                g.FillPolygon(Pink, new[] { P(x * 24, -60), P(x * 22, -74), P(x * 12, -66) });
                g.DrawLines(ink, new[] { P(x * 38, -46), P(x * 18, -40), P(x * 38, -34) });
            }
            ink.Width /= 0.6f;
        }

        static void Ram(Graphics g, Color acc, Pen edge, float sway)
        {
            for (int x = -1; x <= 1; x += 2)
                Thick(g, edge, Mix(acc, Ink, 0.7f), 7, P(x * 11, -14), P(x * 11, -9), P(x * 11, -4 - Math.Max(0, x * sway) * 3));
            using (GraphicsPath p = new GraphicsPath(FillMode.Winding))
            {
                p.AddEllipse(-24, -60, 48, 48);
                for (int i = 0; i < 10; i++)
                    p.AddEllipse((float)(22 * Math.Cos(i * 0.628)) - 12, (float)(21 * Math.Sin(i * 0.628)) - 48, 24, 24);
                Blob(g, p, Mix(acc, Color.White, 0.5f), edge);
                // Reset reuses the path for the face circle, which is filled paler over the
                // fleece.
                p.Reset();
                p.AddEllipse(-16, -58, 32, 32);
                Blob(g, p, Mix(acc, Color.White, 0.85f), edge);
            }
            for (int x = -1; x <= 1; x += 2)
            {
                // A horn curls from the crown outward and in.
                PointF[] pts = new PointF[14];
                for (int i = 0; i < pts.Length; i++)
                {
                    // The angle advances 0.42 rad per point while the radius shrinks from 11 to
                    // about 2.9, giving an inward spiral centred 22 units out on each side.
                    double a = 3.6 + i * 0.42, r = 11 - i * 0.62;
                    pts[i] = P(x * (float)(22 + r * Math.Cos(a)), (float)(-56 + r * Math.Sin(a)));
                }
                Thick(g, edge, Color.FromArgb(222, 180, 120), 6, pts);
            }
        }

        // st is (int)Mood, or 5 asleep, 6 startled.
        static void Face(Graphics g, int st, double t, float y, float gap, Pen ink)
        {
            // Both eyes are drawn mirrored by side; the mouth and any sweat follow once.
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * gap;
                // Happy and asleep share an arc: a start of 195 degrees gives an upper arc, and 15
                // degrees gives a lower arc for closed eyes.
                if (st == 0 || st == 5)
                    g.DrawArc(ink, x - 4.5f, y - 2.5f, 9, 7, st == 0 ? 195 : 15, 150);
                else if (st == 6)
                {
                    // Startled eyes are an open ring with a small pupil.
                    g.DrawEllipse(ink, x - 5, y - 5, 10, 10);
                    g.FillEllipse(InkFill, x - 1.8f, y - 1.8f, 3.6f, 3.6f);
                }
                else if (st == 3)
                    g.DrawLines(ink, new[] { P(x + side * 3.5f, y - 4), P(x - side * 3, y), P(x + side * 3.5f, y + 4) });
                else if (st == 4)
                {
                    // Overwhelmed eyes are 16-point spirals that turn in opposite directions and
                    // spin with t.
                    PointF[] sp = new PointF[16];
                    for (int i = 0; i < sp.Length; i++)
                        sp[i] = P(x + (float)(i * 0.4 * Math.Cos(i * 0.55 + t * 8 * side)), y + (float)(i * 0.4 * Math.Sin(i * 0.55 + t * 8 * side)));
                    g.DrawLines(ink, sp);
                }
                else
                {
                    // Moods 1 and 2 get a filled eye with a white highlight, and mood 2 adds a
                    // slanted brow.
                    g.FillEllipse(InkFill, x - 3.6f, y - 4.2f, 7.2f, 8.4f);
                    g.FillEllipse(Brushes.White, x - 1.8f, y - 3.2f, 2.6f, 2.6f);
                    if (st == 2)
                        g.DrawLine(ink, x + side * 5, y - 10, x - side * 2, y - 7);
                }
            }
            // The mouth sits gap + 2 units below the eyes.
            float my = y + gap + 2;
            if (st == 0)
                g.FillPie(InkFill, -6, my - 5, 12, 10, 0, 180);
            else if (st < 4)
                g.DrawBezier(ink, -5, my, -2, my + 8 - 4 * st, 2, my + 8 - 4 * st, 5, my); // smile, flat, frown
            else if (st == 4)
                g.FillEllipse(InkFill, -4, my - 3, 8, 7 + 2 * (float)Math.Sin(t * 12));
            else
                g.DrawEllipse(ink, 3 - st, my - 1, 2 * st - 6, 2 * st - 7); // small when asleep, "o" when startled
            // Sweat: one drop, or two sliding ones.
            for (int i = 3; i <= st && st < 5; i++)
            {
                float dx = i == 3 ? 29 : -30, dy = y - 12 + (st == 4 ? (float)((t * 10 + i * 5) % 10) : 0);
                g.FillEllipse(Wet, dx - 4, dy - 2, 8, 8);
                g.FillPolygon(Wet, new[] { P(dx - 3.8f, dy + 1), P(dx, dy - 8), P(dx + 3.8f, dy + 1) });
            }
        }

        // A stroke with its own outline; three points or more.
        static void Thick(Graphics g, Pen edge, Color c, float w, params PointF[] pts)
        {
            using (Pen pen = new Pen(c, w))
            {
                edge.Width += w;
                pen.StartCap = pen.EndCap = edge.StartCap = edge.EndCap = LineCap.Round;
                g.DrawCurve(edge, pts);
                g.DrawCurve(pen, pts);
                edge.Width -= w;
            }
        }

        // The fill hides the doubled edge's inner half: one outline round the union.
        static void Blob(Graphics g, GraphicsPath p, Color fill, Pen edge)
        {
            // The edge is drawn before the fill on purpose: the reverse order would leave a
            // doubled-width line inside.
            g.DrawPath(edge, p);
            using (SolidBrush b = new SolidBrush(fill))
                g.FillPath(b, p);
        }

        public static void DrawLabel(Graphics g, Rectangle label, CreatureView v, int thickness, bool horizontal)
        {
            // Math.Round rounds half to even with invariant digits, so 42.5 shows as "42%".
            string text = Math.Round(v.Load).ToString(CultureInfo.InvariantCulture) + "%";
            // A third of the bar, or less in the short box under the art on a vertical bar.
            float px = Math.Min(thickness * 0.3f, label.Height * 0.72f);
            // A box too small for a readable glyph gets no text at all.
            if (px < 4 || label.Width < 4)
                return;
            GraphicsState saved = g.Save();
            // ClearType fringes show on a see-through window.
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            using (Font font = new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(v.LightTheme ? Ink : Color.FromArgb(244, 244, 250)))
            {
                // Typographic format measures without padding, so the centring below is exact.
                StringFormat f = StringFormat.GenericTypographic;
                SizeF z = g.MeasureString(text, font, PointF.Empty, f);
                // "100%" may be wider than the box beside the art: shrink it, never clip it.
                float k = Math.Min(1, (label.Width - 2) / z.Width);
                // Moving to the centre before scaling keeps the shrunken text centred.
                g.TranslateTransform(label.X + label.Width / 2f, label.Y + label.Height / 2f);
                g.ScaleTransform(k, k);
                g.DrawString(text, font, b, -z.Width / 2, -z.Height / 2, f);
            }
            g.Restore(saved);
        }

        static PointF P(float x, float y)
        {
            return new PointF(x, y);
        }

        static Color Mix(Color a, Color b, float k)
        {
            // Blends each channel linearly and drops alpha to opaque. For example, (70,190,105)
            // mixed halfway toward white gives (162,222,180).
            return Color.FromArgb((int)(a.R + (b.R - a.R) * k), (int)(a.G + (b.G - a.G) * k), (int)(a.B + (b.B - a.B) * k));
        }
    }
}
