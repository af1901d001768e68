using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace TaskbarCreatures
{
    // One transparent, topmost, non-activating strip that owns the timer,
    // the brains, the bubble and the right-click menu.
    internal sealed class CreatureWindow : Form
    {
        /// <summary>
        /// At 33 ms per tick the frame timer fires about 30 times a second, so the half-rate sleep
        /// path redraws about 15 times a second.
        /// </summary>
        const int FrameMs = 33;
        /// <summary>
        /// All in seconds on the stopwatch clock. The 300-second cooldown allows at most one event
        /// bubble per creature every five minutes.
        /// </summary>
        const double SpeakCooldown = 300.0, EventBubbleSeconds = 4.5, HoverDelay = 0.35, WelcomeSeconds = 9.0;
        /// <summary>
        /// The menu stores a choice as minutes times 60 in seconds. A saved value outside this list
        /// leaves no choice checked.
        /// </summary>
        static readonly int[] SleepChoicesMinutes = { 1, 3, 5, 10, 30 };

        const int WM_MOUSEACTIVATE = 0x21, MA_NOACTIVATE = 3, WM_SYSCOMMAND = 0x112, SC_KEYMENU = 0xF100;
        const int WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;
        const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
        const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;

        readonly Settings settings;
        readonly Options options;
        readonly DemoScript demo;

        readonly CreatureBrain[] brains =
        {
            new CreatureBrain(CreatureKind.Cpu),
            new CreatureBrain(CreatureKind.Ram),
        };
        readonly CpuSampler cpu = new CpuSampler();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly System.Windows.Forms.Timer frameTimer = new System.Windows.Forms.Timer();
        readonly System.Windows.Forms.Timer senseTimer = new System.Windows.Forms.Timer();

        readonly LayeredSurface surface = new LayeredSurface();
        readonly BubbleWindow bubble = new BubbleWindow();
        readonly TaskbarScanner scanner = new TaskbarScanner();

        CreatureLayout layout;
        TaskbarInfo bar;
        bool shown;
        bool lightTheme;
        double nextPlace;
        double nextTheme;
        int frame;

        bool pressed, dragging;
        Point pressAt;
        double pressOffset;
        /// <summary>
        /// Negative infinity makes now minus lastSpoke infinite, so each creature's first event
        /// always passes the cooldown.
        /// </summary>
        double[] lastSpoke = { double.NegativeInfinity, double.NegativeInfinity };
        /// <summary>
        /// Both fields index into brains, and -1 means none.
        /// </summary>
        int hoverIndex = -1, bubbleIndex = -1;
        /// <summary>
        /// An until of positive infinity keeps a bubble up until something hides it. A hoverSince
        /// of positive infinity keeps the hover delay from ever elapsing.
        /// </summary>
        double hoverSince, bubbleUntil;
        bool bubbleFromHover;
        string bubbleLine, bubbleTitle, bubbleFeeling;
        /// <summary>
        /// Zero means no hello is scheduled. Place sets it to one second after the strip first
        /// appears, and OnFrame clears it once the hello is shown.
        /// </summary>
        double welcomeAt;

        ContextMenuStrip menu;
        IntPtr menuPrevious = IntPtr.Zero;
        bool restorePending, keepForeground;

        double Now { get { return clock.Elapsed.TotalSeconds; } }
        /// <summary>
        /// A positive command-line value wins over the saved setting.
        /// </summary>
        double SleepAfter { get { return options.SleepAfterSeconds > 0 ? options.SleepAfterSeconds : settings.SleepAfterSeconds; } }

        public CreatureWindow(Settings settings, Options options)
        {
            this.settings = settings;
            this.options = options;
            if (options.Demo) demo = new DemoScript();

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // The window starts off-screen at 1x1. Its real position and size come from
            // UpdateLayeredWindow in Render, not from these properties.
            Location = new Point(-32000, -32000);
            Size = new Size(1, 1);
            // Holds only until the first Sense. After that it carries the status line every
            // second.
            Text = "TaskbarCreatures|starting";

            frameTimer.Interval = FrameMs;
            frameTimer.Tick += delegate { OnFrame(); };
            // The brains only update on this one-second tick. Drawing between ticks reads their
            // state at the current time.
            senseTimer.Interval = 1000;
            senseTimer.Tick += delegate { Sense(); };
        }

        // Layered + toolwindow + topmost + never-activating: the combination
        // that lets a window be visible, clickable and still unable to take
        // focus away from the person's work.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TOPMOST;
                return p;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// SC_ values carry system bits in the low four bits of wParam, which is why the command is
        /// masked with 0xFFF0 before comparing.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // A click must not activate the strip.
            if (m.Msg == WM_MOUSEACTIVATE)
            {
                m.Result = (IntPtr)MA_NOACTIVATE;
                return;
            }
            // The system menu (alt+space) would steal focus from the
            // foreground app.
            if (m.Msg == WM_SYSCOMMAND && ((int)m.WParam.ToInt64() & 0xFFF0) == SC_KEYMENU)
                return;
            base.WndProc(ref m);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The theme is read before Place, because the first Render inside Place already uses
            // it.
            lightTheme = Probe.TaskbarUsesLightTheme();
            // Sense runs before Place so the brains have state when Place draws the first frame.
            // React stays silent here because shown is still false.
            Sense();
            Place();
            frameTimer.Start();
            senseTimer.Start();
        }

        // One poll of the world, one tick of each brain. Everything the
        // appearance needs is a pure function of (brain state, now), so a
        // redraw never waits for another poll.
        void Sense()
        {
            double now = Now;
            double cpuNow, ramNow, idle;
            if (demo != null)
            {
                demo.Sample(now, out cpuNow, out ramNow, out idle);
            }
            else
            {
                cpuNow = cpu.Sample();
                ramNow = Probe.RamPercent();
                idle = options.IdleFile != null ? Probe.IdleFromFile(options.IdleFile) : Probe.UserIdleSeconds();
            }

            // With no sleep option given, the demo falls asleep after 3 seconds so the sleeping
            // state shows up quickly.
            double sleepAfter = demo != null && options.SleepAfterSeconds <= 0 ? 3.0 : SleepAfter;
            // Brain 0 is the Cpu creature and brain 1 the Ram one, matching the order of the
            // brains array.
            for (int i = 0; i < 2; i++)
                React(i, brains[i].Update(now, i == 0 ? cpuNow : ramNow, idle, sleepAfter), now);

            Text = StatusLine.Format(brains[0], brains[1], now);

            // A passive feeling refreshes its own words too: the bubble says
            // how the number feels while it is being stared at. A note (the
            // hello) is not a feeling, so it is never rewritten here.
            if (bubbleIndex >= 0 && bubbleTitle == null)
            {
                CreatureBrain b = brains[bubbleIndex];
                string feeling = FeelingOf(b, now);
                // A new line is picked only when the feeling changes, so a steady bubble keeps its
                // words instead of reshuffling every second.
                string line = bubbleLine;
                if (feeling != bubbleFeeling)
                    line = Phrases.Pick(Phrases.Lines(b.Kind, b.Mood, b.Asleep, b.IsStartled(now)));
                // The original fromHover and until are passed back, so this refresh never extends
                // an event bubble's lifetime.
                ShowBubble(bubbleIndex, line, bubbleFromHover, bubbleUntil);
            }
        }

        // How a creature currently feels, as one shared line.
        static string FeelingOf(CreatureBrain b, double now)
        {
            return Phrases.Feeling(b.Kind, b.Mood, b.Asleep, b.IsStartled(now));
        }

        // A real change deserves a word, but not more often than the
        // cooldown allows, and never over a bubble someone is reading.
        void React(int i, BrainEvent ev, double now)
        {
            // A suppressed event does not touch lastSpoke, so it uses up none of the cooldown.
            if (ev == BrainEvent.None || !settings.Chatty || !shown || MenuOpen || pressed)
                return;
            if (now - lastSpoke[i] < SpeakCooldown)
                return;
            if (bubbleIndex >= 0)
                return; // somebody is reading something
            // The cooldown is per creature: one creature speaking does not delay the other.
            lastSpoke[i] = now;
            CreatureBrain b = brains[i];
            ShowBubble(i, Phrases.Pick(Phrases.EventLines(b.Kind, ev, b.Mood)), false, now + EventBubbleSeconds);
        }

        void OnFrame()
        {
            double now = Now;
            if (now >= nextTheme)
            {
                // The theme is polled every 5 s and the bar every 0.25 s. Both are far slower than
                // the frame rate.
                nextTheme = now + 5.0;
                lightTheme = Probe.TaskbarUsesLightTheme();
            }
            if (now >= nextPlace)
            {
                nextPlace = now + 0.25;
                Place();
            }
            // This runs every frame so the focus hand-back happens as soon as the menu has closed
            // and Alt is released.
            ServiceForegroundRestore();
            // The bubbleIndex check keeps this from re-showing every frame. Setting hoverSince to
            // positive infinity blocks it until the pointer moves to the other creature.
            if (hoverIndex >= 0 && !pressed && !MenuOpen && bubbleIndex != hoverIndex && now - hoverSince >= HoverDelay)
            {
                CreatureBrain b = brains[hoverIndex];
                ShowBubble(hoverIndex, Phrases.Pick(Phrases.Lines(b.Kind, b.Mood, b.Asleep, b.IsStartled(now))), true, double.PositiveInfinity);
            }
            if (bubbleIndex >= 0 && now >= bubbleUntil)
                HideBubble();
            // The hello waits for a free moment: no bubble, no menu and no press. Until then it
            // stays scheduled.
            if (welcomeAt > 0 && now >= welcomeAt && shown && bubbleIndex < 0 && !MenuOpen && !pressed)
            {
                welcomeAt = 0;
                ShowNote(0, "안녕하세요! 칩이(CPU)와 램이(RAM)예요", "끌어서 옮기고, 오른쪽 클릭으로 설정을 바꿔요", now + WelcomeSeconds);
                // The flag is saved as soon as the hello appears, so it is shown at most once
                // across runs.
                settings.Welcomed = true;
                settings.Save();
            }

            if (!shown || layout == null)
                return;
            // With the sleep check below, frames 1, 3, 5 and so on are skipped while both sleep.
            frame++;
            // When both bodies sleep, the redraw runs at half rate.
            if (brains[0].Asleep && brains[1].Asleep && (frame & 1) == 1)
                return;
            Render(now);
        }

        // Find the bar, size the window to it, show or hide it. A bar that
        // is hidden, covered by a fullscreen app, or leaves no room gets no
        // strip at all.
        void Place()
        {
            TaskbarInfo b;
            // Short-circuit order: the fullscreen check only runs once a bar has been found and is
            // on screen.
            bool show = Probe.TryGetTaskbar(out b) && LayoutCalc.TaskbarShown(b) && !Probe.FullscreenAppActive(b);
            if (show)
            {
                // Whatever moved the bar also moved its buttons.
                if (b.Bounds != bar.Bounds) scanner.Poke();
                bar = b;
                // While a drag is in progress, DragTo owns the layout. Place then only tracks the
                // bar and visibility.
                if (!dragging)
                    layout = LayoutCalc.Compute(bar, settings.ShowLabels, settings.Offset, scanner.Buttons);
                show = !layout.Blocked;
            }
            if (!show)
            {
                if (shown)
                {
                    Native.ShowWindow(Handle, SW_HIDE);
                    shown = false;
                    HideBubble();
                    // Hiding mid-drag still settles the press, and a finished drag's offset is
                    // saved.
                    EndPress();
                }
                return;
            }

            if (!shown)
            {
                // The strip is drawn before it is shown, so the first visible frame is current
                // rather than blank.
                Render(Now);
                Native.ShowWindow(Handle, SW_SHOWNOACTIVATE);
                shown = true;
                // The welcomeAt check keeps a hide-and-show cycle from pushing an already
                // scheduled hello further away.
                if (!settings.Welcomed && welcomeAt <= 0)
                    welcomeAt = Now + 1.0;
            }
            // Keep the strip and its bubble above the taskbar.
            Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            if (bubble.IsShowing)
                Native.SetWindowPos(bubble.Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        void Render(double now)
        {
            if (layout == null)
                return;
            surface.Ensure(layout.Window.Size);
            Graphics g = surface.Graphics;
            // Nearly transparent rather than empty, so the whole strip still
            // takes the mouse.
            g.Clear(Color.FromArgb(1, 0, 0, 0));

            for (int i = 0; i < 2; i++)
            {
                CreatureView view = ViewOf(i, now);
                Painter.DrawCreature(g, layout.Art[i], view);
                if (settings.ShowLabels && !layout.LabelsDropped)
                    Painter.DrawLabel(g, layout.Labels[i], view, layout.Thickness, layout.Horizontal);
            }
            // Opacity stays at 255. All transparency comes from the per-pixel alpha of the
            // surface.
            surface.Present(Handle, layout.Window.Location, 255);
        }

        CreatureView ViewOf(int i, double now)
        {
            CreatureBrain b = brains[i];
            // Time is offset by 0.77 s for the second creature so the two do not animate in
            // lockstep.
            return new CreatureView
            {
                Kind = b.Kind,
                Mood = b.Mood,
                Asleep = b.Asleep,
                Startled = b.IsStartled(now),
                StartleAge = now - b.StartledAt,
                Load = b.Load,
                Time = now + i * 0.77,
                LightTheme = lightTheme,
            };
        }

        // ---- speech -----------------------------------------------------

        void ShowBubble(int i, string line, bool fromHover, double until)
        {
            CreatureBrain b = brains[i];
            double now = Now;
            ShowAny(i, Phrases.Title(b.Kind, b.Load, b.Mood, b.Asleep, b.IsStartled(now)), line, Painter.Accent(b.Mood, b.Asleep), fromHover, until);
            // A null title marks this as a feeling bubble, which Sense may rewrite. bubbleFeeling
            // is what Sense compares against.
            bubbleTitle = null;
            bubbleFeeling = FeelingOf(b, now);
        }

        // A word about the program rather than about a load: the hello.
        void ShowNote(int i, string title, string line, double until)
        {
            ShowAny(i, title, line, Painter.Accent(Mood.Calm, false), false, until);
            bubbleTitle = title;
        }

        void ShowAny(int i, string title, string line, Color accent, bool fromHover, double until)
        {
            // While hidden nothing is shown, and bubbleIndex stays as it was.
            if (layout == null || !shown)
                return;
            Rectangle art = layout.Art[i];
            // Art is in client coordinates. The bubble is placed in screen coordinates.
            art.Offset(layout.Window.Location);
            bubble.ShowAt(art, bar, title, line, accent, lightTheme, layout.Thickness);
            bubbleIndex = i;
            bubbleLine = line;
            bubbleFromHover = fromHover;
            bubbleUntil = until;
        }

        void HideBubble()
        {
            bubble.HideNow();
            bubbleIndex = -1;
        }

        // ---- press, drag, release ---------------------------------------

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || layout == null)
                return;
            pressed = true;
            dragging = false;
            // Screen coordinates at the time of the message, which is the same basis DragTo uses
            // later.
            pressAt = Native.MessagePos();
            // A drag is measured from the offset at the moment of the press, not from where the
            // last move left it.
            pressOffset = layout.EffectiveOffset;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (layout == null)
                return;
            // The button was released somewhere this window never heard of.
            if (pressed && (e.Button & MouseButtons.Left) == 0)
                EndPress();
            if (pressed)
            {
                // The message's own screen position, not the client point,
                // since the window itself moves under the drag.
                DragTo(Native.MessagePos());
                return;
            }
            int hit = layout.HitIndex(e.Location);
            // A hover bubble follows the pointer. Click and event bubbles are left alone when it
            // moves.
            if (hit != hoverIndex)
            {
                hoverIndex = hit;
                hoverSince = Now;
                if (bubbleFromHover && bubbleIndex >= 0 && bubbleIndex != hit)
                    HideBubble();
            }
        }

        // The strip moves along the bar by the grabbed position's delta;
        // the layout clamps the offset, and the clamped value is kept.
        void DragTo(Point cursor)
        {
            if (layout == null)
                return;
            int across = layout.Horizontal ? cursor.X - pressAt.X : cursor.Y - pressAt.Y;
            // Movement under 5 px along the bar stays a click. The first move past that hides any
            // bubble and starts the drag.
            if (!dragging && Math.Abs(across) >= 5)
            {
                dragging = true;
                HideBubble();
            }
            if (!dragging)
                return;

            // The offset runs leftward or upward from the tray, measured in thicknesses. For
            // example, with thickness 40 and press offset 1.0, dragging 60 px right gives -0.5,
            // which Compute then clamps to 0.
            settings.Offset = pressOffset - across / (double)layout.Thickness;
            layout = LayoutCalc.Compute(bar, settings.ShowLabels, settings.Offset, scanner.Buttons);
            // The clamped value is written back, so the next drag or Place starts from a reachable
            // position.
            settings.Offset = layout.EffectiveOffset;
            Render(Now);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hoverIndex = -1;
            // A hover bubble is only a glance; pointing away dismisses it.
            if (bubbleFromHover)
                HideBubble();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right)
            {
                ShowMenu(Cursor.Position);
                return;
            }
            if (e.Button != MouseButtons.Left || !pressed)
                return;

            // The release point counts as the final drag position before the press ends.
            DragTo(Native.MessagePos());
            bool wasDrag = dragging;
            pressed = false;
            dragging = false;

            if (wasDrag)
            {
                settings.Save();
                return;
            }

            int hit = layout == null ? -1 : layout.HitIndex(e.Location);
            if (hit < 0)
                return;
            // A press that never travelled is a question about the body
            // that was pressed; a second one closes the answer.
            if (bubbleIndex == hit)
            {
                HideBubble();
                // Keeps the hover delay from reopening the bubble that was just closed while the
                // pointer still rests on it.
                hoverSince = double.PositiveInfinity;
                return;
            }
            CreatureBrain b = brains[hit];
            ShowBubble(hit, Phrases.Pick(Phrases.Lines(b.Kind, b.Mood, b.Asleep, b.IsStartled(Now))), false, double.PositiveInfinity);
        }

        void EndPress()
        {
            if (!pressed)
                return;
            bool wasDrag = dragging;
            pressed = false;
            dragging = false;
            if (wasDrag)
                settings.Save();
        }

        // Capture can go away under the press without a release; whatever
        // was in flight is settled here.
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            EndPress();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left)
                return;
            // A double click that turned into a drag stays a drag.
            if (pressed)
                DragTo(Native.MessagePos());
            if (dragging)
                return;
            EndPress();
            HideBubble();
            // Same hover block as a second click, so no bubble pops up behind Task Manager.
            hoverSince = double.PositiveInfinity;
            OpenTaskManager();
        }

        // ---- menu -------------------------------------------------------

        bool MenuOpen { get { return menu != null && menu.Visible; } }

        void ShowMenu(Point screen)
        {
            // The menu is rebuilt on every open, so its checks and status titles reflect the state
            // at that moment.
            HideBubble();
            // An unfinished drag must not come back to life after the menu.
            EndPress();
            if (menu != null)
            {
                if (menu.Visible)
                    menu.Close();
                menu.Dispose();
            }
            // Only a foreign window is remembered. Reopening the menu while the strip holds the
            // foreground keeps the earlier window.
            IntPtr foreground = Native.GetForegroundWindow();
            if (foreground != Handle && foreground != IntPtr.Zero)
                menuPrevious = foreground;
            // Reset on every open. Only the actions that hand the foreground elsewhere set it
            // again.
            keepForeground = false;

            menu = new ContextMenuStrip();
            menu.ShowImageMargin = false;
            menu.ShowCheckMargin = true;

            double now = Now;
            foreach (CreatureBrain b in brains)
            {
                ToolStripMenuItem statusItem = new ToolStripMenuItem(Phrases.Title(b.Kind, b.Load, b.Mood, b.Asleep, b.IsStartled(now)));
                statusItem.Enabled = false;
                menu.Items.Add(statusItem);
            }
            menu.Items.Add(new ToolStripSeparator());

            AddCheck("숫자 표시", settings.ShowLabels, delegate { settings.ShowLabels = !settings.ShowLabels; SaveAndRelayout(); });
            AddCheck("말풍선으로 말 걸기", settings.Chatty, delegate { settings.Chatty = !settings.Chatty; settings.Save(); });

            ToolStripMenuItem sleepMenu = new ToolStripMenuItem("잠드는 시간 (입력이 없을 때)");
            foreach (int minutes in SleepChoicesMinutes)
            {
                ToolStripMenuItem choice = new ToolStripMenuItem(minutes + "분");
                // An exact match on seconds. For example, 180 checks 3분.
                choice.Checked = settings.SleepAfterSeconds == minutes * 60;
                choice.Click += delegate { settings.SleepAfterSeconds = minutes * 60; settings.Save(); };
                sleepMenu.DropDownItems.Add(choice);
            }
            menu.Items.Add(sleepMenu);

            // Launching Task Manager hands the foreground to it, so the
            // previous window is not given back - unless the launch failed.
            menu.Items.Add(new ToolStripMenuItem("작업 관리자 열기", null, delegate
            {
                keepForeground = true;
                if (!OpenTaskManager())
                {
                    keepForeground = false;
                    restorePending = true;
                }
            }));
            menu.Items.Add(new ToolStripMenuItem("자리 처음으로 (트레이 옆)", null, delegate { settings.Offset = 0; SaveAndRelayout(); }));

            string exe = Application.ExecutablePath;
            AddCheck("Windows 시작할 때 같이 실행", Autostart.IsEnabled(exe), delegate
            {
                AutostartDefault.Settle(settings);
                bool want = !Autostart.IsEnabled(exe);
                if (!Autostart.Set(exe, want))
                {
                    // Frame ticks keep running while the message box is up. This makes any pending
                    // hand-back a no-op there, and the restore is re-armed once the box closes.
                    keepForeground = true;
                    MessageBox.Show(this, "시작 프로그램 등록을 바꾸지 못했어요.",
                        "작업표시줄 생물", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    keepForeground = false;
                    restorePending = true;
                }
            });

            menu.Items.Add(new ToolStripSeparator());
            // Closing must not push focus to another window on the way out.
            menu.Items.Add(new ToolStripMenuItem("생물 재우고 끄기 (종료)", null, delegate { keepForeground = true; Close(); }));
            // Unless the menu closed because another app took the focus,
            // the foreground the user had is owed back once; see
            // ServiceForegroundRestore.
            menu.Closed += delegate(object sender, ToolStripDropDownClosedEventArgs e)
            {
                // When another app took focus, the user already chose a window, so nothing is
                // given back.
                if (e.CloseReason != ToolStripDropDownCloseReason.AppFocusChange)
                    restorePending = true;
            };

            // The strip never activates by itself, so it is made foreground explicitly for the
            // menu to get keyboard input and focus-loss closing.
            Native.SetForegroundWindow(Handle);
            menu.Show(screen);
        }

        // Gives the foreground back to the window the user had before the
        // menu opened - once, only while this window still holds it, only
        // where that window still exists, and not while Alt is held.
        void ServiceForegroundRestore()
        {
            if (!restorePending || MenuOpen || Control.ModifierKeys.HasFlag(Keys.Alt))
                return;
            restorePending = false;
            // The pending restore is consumed even when it is skipped, so it cannot fire later.
            if (keepForeground)
                return;

            // The remembered window is cleared here, so it is given back at most once.
            IntPtr back = menuPrevious;
            menuPrevious = IntPtr.Zero;
            if (back == IntPtr.Zero || back == Handle || !Native.IsWindow(back))
                return;
            // If something else already holds the foreground, it is left there.
            if (Native.GetForegroundWindow() != Handle)
                return;
            Native.SetForegroundWindow(back);
        }

        void AddCheck(string text, bool on, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text, null, click);
            item.Checked = on;
            menu.Items.Add(item);
        }

        void SaveAndRelayout()
        {
            settings.Save();
            // ShowMenu already ended any press, so dragging is false and Place recomputes the
            // layout from the new settings.
            layout = null;
            Place();
        }

        static bool OpenTaskManager()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("taskmgr.exe");
                // Any launch failure becomes false, which lets the menu handler re-arm the focus
                // hand-back.
                psi.UseShellExecute = true;
                using (Process.Start(psi)) { }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                frameTimer.Dispose();
                senseTimer.Dispose();
                surface.Dispose();
                bubble.Dispose();
                scanner.Dispose();
                if (menu != null) menu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
