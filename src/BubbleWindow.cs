/*
 * Draws a speech bubble into an offscreen layered surface and presents it beside a creature on the
 * taskbar. ShowAt measures the two text lines, sizes the surface, asks PlaceWindow where the
 * window goes, converts the anchor's centre into window-local coordinates and lets Tail aim the
 * triangle at it, then paints and presents. The window is shown only once per visible period, and
 * HideNow clears that flag so the next ShowAt shows it again. The surface belongs to this form and
 * is released with it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaskbarCreatures
{
    /// <summary>
    /// A speech bubble shown beside a creature on the taskbar. It is a
    /// layered, topmost, click-through window that never takes focus.
    /// </summary>
    internal sealed class BubbleWindow : Form
    {
        public bool IsShowing { get; private set; }
        private readonly LayeredSurface surface = new LayeredSurface();

        public BubbleWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Parks the form far off-screen at 1x1 until ShowAt presents it at a computed point.
            Location = new Point(-32000, -32000);
            Size = new Size(1, 1);
            Text = "TaskbarCreatures bubble";
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Layered lets the surface supply the pixels, transparent lets clicks fall
                // through, and no-activate keeps focus where it was. The unchecked cast lets the
                // combined flags go into the int ExStyle whatever their declared type.
                cp.ExStyle |= unchecked((int)(Native.WS_EX_TOOLWINDOW | Native.WS_EX_LAYERED | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOPMOST | Native.WS_EX_TRANSPARENT));
                return cp;
            }
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        public void ShowAt(Rectangle anchor, TaskbarInfo bar, string title, string line, Color accent, bool light, int thickness)
        {
            // A handle must exist before GetDpiForWindow and Present can use it.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
            // Scales with the creature's size and with the DPI of the
            // monitor it is standing on, whichever is larger.
            float k = Math.Max(thickness / 48f, Native.GetDpiForWindow(Handle) / 96f);
            using (Font titleFont = new Font("Malgun Gothic", 12.5f * k, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font bodyFont = new Font("Malgun Gothic", 12f * k, FontStyle.Regular, GraphicsUnit.Pixel))
            using (Bitmap probe = new Bitmap(1, 1))
            using (Graphics mg = Graphics.FromImage(probe))
            {
                SizeF ts = mg.MeasureString(title, titleFont);
                SizeF bs = mg.MeasureString(line, bodyFont);
                // Every size below is multiplied by k; for example a 48-pixel creature on a 144
                // DPI monitor gives k = max(1, 1.5) = 1.5, so pad is 15.
                float pad = 10f * k, dot = 8f * k, gap = 8f * k, tail = 6f * k;
                // The title row is its text plus the accent dot and a 6k spacer, the body row is
                // just its text; the wider one, plus padding on both sides, sets the width.
                float iw = Math.Max(ts.Width + dot + 6f * k, bs.Width) + pad * 2;
                float ih = ts.Height + bs.Height + 2f * k + pad * 2;
                bool horizontal = LayoutCalc.IsHorizontal(bar.Edge);
                // Room for the tail is left on every side, and the gap is added only across the
                // bar. With iw 100 and k 1 on a bottom bar, w is ceil(100 + 12) = 112.
                int w = (int)Math.Ceiling(iw + tail * 2 + (horizontal ? 0 : gap));
                int h = (int)Math.Ceiling(ih + tail * 2 + (horizontal ? gap : 0));
                surface.Ensure(new Size(w, h));

                Graphics g = surface.Graphics;
                g.Clear(Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                RectangleF body = new RectangleF(tail, tail, iw, ih);
                // On top and left bars the extra gap is moved between the bar and the body, where
                // the tail will be drawn.
                if (bar.Edge == TaskbarEdge.Top)
                {
                    body.Y += gap;
                }
                if (bar.Edge == TaskbarEdge.Left)
                {
                    body.X += gap;
                }

                Point pos = PlaceWindow(anchor, bar, w, h, gap);
                // The tip is the anchor's centre relative to the window, so it stays correct after
                // PlaceWindow has clamped the window.
                PointF tip = new PointF(anchor.X + anchor.Width / 2f - pos.X, anchor.Y + anchor.Height / 2f - pos.Y);

                float radius = 9f * k;
                // The gap is passed as the tail length, so the triangle spans exactly the space
                // reserved for it.
                PointF[] tri = Tail(body, tip, bar.Edge, gap, radius);
                using (System.Drawing.Drawing2D.GraphicsPath path = Painter.RoundRect(body.X, body.Y, body.Width, body.Height, radius))
                using (SolidBrush fill = new SolidBrush(light ? Color.FromArgb(250, 255, 255, 255) : Color.FromArgb(250, 44, 47, 58)))
                using (Pen edge = new Pen(light ? Color.FromArgb(60, 0, 0, 0) : Color.FromArgb(70, 255, 255, 255), 1f))
                {
                    // Three faint strokes, widest first, build a soft shadow; they are drawn
                    // before the fill so the fill covers their inner halves.
                    for (int pass = 3; pass >= 1; pass--)
                    {
                        using (Pen shadow = new Pen(Color.FromArgb(18, 0, 0, 0), pass * 2.2f * k))
                        {
                            g.DrawPath(shadow, path);
                            g.DrawLines(shadow, tri);
                        }
                    }
                    g.FillPath(fill, path);
                    g.DrawPath(edge, path);
                    // The tail base sits 1 pixel inside the body, so filling it after the outline
                    // hides the border where they join; only the two outer sides are stroked.
                    g.FillPolygon(fill, tri);
                    g.DrawLine(edge, tri[0], tri[1]);
                    g.DrawLine(edge, tri[1], tri[2]);
                }

                using (SolidBrush dotBrush = new SolidBrush(accent))
                {
                    // Centres the dot vertically on the title line.
                    g.FillEllipse(dotBrush, body.X + pad, body.Y + pad + (ts.Height - dot) / 2f, dot, dot);
                }
                using (SolidBrush titleBrush = new SolidBrush(light ? Color.FromArgb(255, 24, 28, 38) : Color.White))
                {
                    g.DrawString(title, titleFont, titleBrush, body.X + pad + dot + 6f * k, body.Y + pad);
                }
                using (SolidBrush bodyBrush = new SolidBrush(light ? Color.FromArgb(255, 70, 76, 92) : Color.FromArgb(255, 200, 206, 220)))
                {
                    g.DrawString(line, bodyFont, bodyBrush, body.X + pad, body.Y + pad + ts.Height + 2f * k);
                }

                surface.Present(Handle, pos, 255);
            }
            // ShowWindow runs only on the first show; later calls just repaint and move the
            // surface.
            if (!IsShowing)
            {
                Native.ShowWindow(Handle, Native.SW_SHOWNOACTIVATE);
                IsShowing = true;
            }
            // Raises the window to the topmost band on every call without moving, resizing or
            // activating it.
            Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
        }

        /// <summary>
        /// Centres the bubble on the anchor along the bar and puts it on the bar's inner side,
        /// overlapping the bar by 40% of the gap; with a gap of 8 that is (int)3.2 = 3 pixels.
        /// </summary>
        private static Point PlaceWindow(Rectangle anchor, TaskbarInfo bar, int w, int h, float gap)  {
            Rectangle scr = bar.Screen;
            int cx = anchor.X + anchor.Width / 2;
            int cy = anchor.Y + anchor.Height / 2;
            int x, y;
            switch (bar.Edge)
            {
                case TaskbarEdge.Top:
                    x = cx - w / 2;
                    y = bar.Bounds.Bottom - (int)(gap * 0.4f);
                    break;
                case TaskbarEdge.Left:
                    x = bar.Bounds.Right - (int)(gap * 0.4f);
                    y = cy - h / 2;
                    break;
                case TaskbarEdge.Right:
                    x = bar.Bounds.Left - w + (int)(gap * 0.4f);
                    y = cy - h / 2;
                    break;
                default:
                    x = cx - w / 2;
                    y = bar.Bounds.Top - h + (int)(gap * 0.4f);
                    break;
            }
            // If the bubble is wider than the screen, Max wins and it lines up with the screen's
            // left edge.
            x = Math.Max(scr.Left, Math.Min(scr.Right - w, x));
            y = Math.Max(scr.Top, Math.Min(scr.Bottom - h, y));
            return new Point(x, y);
        }

        /// <summary>
        /// The little triangle is what makes this read as speech rather than
        /// a card that happens to be near something. It faces away from the
        /// bar and stays pointed at the creature's own window even when the
        /// bubble has had to be shifted a little along the bar.
        /// </summary>
        private static PointF[] Tail(RectangleF b, PointF tip, TaskbarEdge edge, float tail, float r)
        {
            // The base half-width is 0.9 times the tail length.
            float w = tail * 0.9f;
            switch (edge)
            {
                case TaskbarEdge.Top:
                {
                    // The tip position is kept at least r + w from each end so the base never
                    // lands on a rounded corner.
                    float x = Clamp(tip.X, b.Left + r + w, b.Right - r - w);
                    return new PointF[] { new PointF(x - w, b.Top + 1), new PointF(x, b.Top - tail), new PointF(x + w, b.Top + 1) };
                }
                case TaskbarEdge.Left:
                {
                    float y = Clamp(tip.Y, b.Top + r + w, b.Bottom - r - w);
                    return new PointF[] { new PointF(b.Left + 1, y - w), new PointF(b.Left - tail, y), new PointF(b.Left + 1, y + w) };
                }
                case TaskbarEdge.Right:
                {
                    float y = Clamp(tip.Y, b.Top + r + w, b.Bottom - r - w);
                    return new PointF[] { new PointF(b.Right - 1, y - w), new PointF(b.Right + tail, y), new PointF(b.Right - 1, y + w) };
                }
                default:
                {
                    float x = Clamp(tip.X, b.Left + r + w, b.Right - r - w);
                    return new PointF[] { new PointF(x - w, b.Bottom - 1), new PointF(x, b.Bottom + tail), new PointF(x + w, b.Bottom - 1) };
                }
            }
        }

        /// <summary>
        /// When the body is too short for both limits, lo exceeds hi and the midpoint is used; lo
        /// 30 and hi 20 give 25.
        /// </summary>
        private static float Clamp(float v, float lo, float hi)
        {
            if (lo > hi)
            {
                return (lo + hi) / 2f;
            }
            return Math.Max(lo, Math.Min(hi, v));
        }

        public void HideNow()
        {
            // Returns early when already hidden, so repeated calls do nothing.
            if (!IsShowing)
            {
                return;
            }
            Native.ShowWindow(Handle, Native.SW_HIDE);
            IsShowing = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The surface is released only on the managed disposing path, before the form's
                // own cleanup.
                surface.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
