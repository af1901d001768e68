/*
 * Runs the real program on a private X display and checks it only from outside: window titles,
 * window geometry, the settings file and a log file. Desktop starts Xvfb, reads the display number
 * it prints, then launches the app with HOME, the config folder and the Task Manager log pointed
 * into a throwaway folder. Tests poll with Until because windows appear and change asynchronously.
 * Dispose kills both processes and deletes the folder, so each test sees only the settings it
 * wrote.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The program started the way a user starts it (stubs/start.sh), each time on an Xvfb display
// and with a home of its own for the settings, the registry and Task Manager's log.
sealed class Desktop : IDisposable
{
    /// <summary>
    /// Anchored at both ends, so the whole title must match, with the state of each creature
    /// spelled out.
    /// </summary>
    public const string Status = @"^TaskbarCreatures\|cpu=\d+\|\w+\|(awake|startled|asleep)\|ram=\d+\|\w+\|(awake|startled|asleep)$";
    /// <summary>
    /// A new folder per Desktop, so tests never share settings or logs.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "tbc-home-" + Guid.NewGuid().ToString("N"));
    readonly string display;
    readonly Process xvfb, app;

    public string Ini { get { return Path.Combine(Home, ".config", "TaskbarCreatures", "settings.ini"); } }
    public string TaskManagerLog { get { return Path.Combine(Home, "taskmgr.log"); } }

    /// <summary>
    /// The default settings are already welcomed with autostart done, so neither a hello bubble nor
    /// an autostart step gets in the way.
    /// </summary>
    public Desktop(string args, string settings = "Welcomed=True\nAutostartMark=Done", string buttons = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Ini));
        File.WriteAllText(Ini, settings);
        // Xvfb picks a free display and names it once it is ready.
        xvfb = Start("Xvfb", "-displayfd 1 -screen 0 1280x800x24 -nolisten tcp", true);
        // -displayfd 1 writes the display number to stdout once the server is ready, so this
        // ReadLine waits for it.
        display = ":" + xvfb.StandardOutput.ReadLine();
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Climbs from the test's output folder until it reaches the folder holding stubs/start.sh.
        while (!File.Exists(Path.Combine(root, "stubs", "start.sh")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        app = Start("bash", Path.Combine(root, "stubs", "start.sh") + " " + args, false, buttons);
    }

    // A program on this display, in this home.
    public Process Start(string tool, string args, bool capture = false, string buttons = "")
    {
        // Output is redirected only when it will be read; otherwise it goes to the test's console.
        ProcessStartInfo psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = capture, RedirectStandardError = capture };
        psi.EnvironmentVariables["DISPLAY"] = display;
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        psi.EnvironmentVariables["TBC_TASKMGR_LOG"] = TaskManagerLog;
        // Taskbar button rectangles as x,y,w,h entries separated by ';'. An empty string means no
        // buttons.
        psi.EnvironmentVariables["TBC_TASKBAR_BUTTONS"] = buttons;
        return Process.Start(psi);
    }

    // A tool's output on this display, or null when it fails.
    public string Run(string tool, string args)
    {
        using (Process p = Start(tool, args, true))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // A failed tool returns null, which the polling loops treat as "not yet".
            return p.ExitCode == 0 ? output.Trim() : null;
        }
    }

    public static void Until(Func<bool> done, string what, double seconds = 30)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Polls every 200 ms and throws a TimeoutException naming what was awaited.
        while (!done())
        {
            if (sw.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException(what);
            Thread.Sleep(200);
        }
    }

    // The visible window whose name matches, or null.
    public string Visible(string pattern)
    {
        string ids = Run("xdotool", "search --onlyvisible --name '" + pattern + "'");
        // When several windows match, the first id listed is used.
        return string.IsNullOrEmpty(ids) ? null : ids.Split('\n')[0];
    }

    public string Strip()
    {
        string id = null;
        // The lambda assigns id as it polls, so the last successful search is returned.
        Until(() => (id = Visible(@"^TaskbarCreatures\|cpu=")) != null, "the strip");
        return id;
    }

    public string Title(string id) { return Run("xdotool", "getwindowname " + id); }

    public Rectangle Bounds(string id)
    {
        string shell = Run("xdotool", "getwindowgeometry --shell " + id);
        // Reads the X=, Y=, WIDTH= and HEIGHT= lines from xdotool's shell-style output.
        Func<string, int> v = k => int.Parse(Regex.Match(shell, k + @"=(-?\d+)").Groups[1].Value);
        return new Rectangle(v("X"), v("Y"), v("WIDTH"), v("HEIGHT"));
    }

    public void Xdotool(string args) { Run("xdotool", args); }

    public void Dispose()
    {
        // Each step is guarded on its own, so a process that already exited does not stop the
        // folder from being removed.
        try { app.Kill(); app.WaitForExit(5000); } catch (Exception) { }
        try { xvfb.Kill(); xvfb.WaitForExit(5000); } catch (Exception) { }
        try { Directory.Delete(Home, true); } catch (Exception) { }
    }
}

public class DesktopTests
{
    const string Bubble = "^TaskbarCreatures bubble$";

    [Fact]
    public void StartPutsBothCreaturesOnTheBarLeftOfTheTray()
    {
        using (Desktop d = new Desktop("--demo"))
        {
            Rectangle r = d.Bounds(d.Strip());
            // The screen is 1280x800. The strip's right edge must fall within the 20 pixels up to
            // x 1088, and its width must be two to four 48-pixel cells.
            Assert.Equal(800, r.Bottom);
            Assert.InRange(r.Right, 1088 - 20, 1088);
            Assert.InRange(r.Width, 2 * 48, 4 * 48);
        }
    }

    [Fact]
    public void StatusLineIsRewrittenEverySecond()
    {
        using (Desktop d = new Desktop("--demo"))
        {
            string id = d.Strip();
            Assert.Matches(Desktop.Status, d.Title(id));
            // Waits until the title's CPU value starts with the digit 1.
            Desktop.Until(() => d.Title(id).StartsWith("TaskbarCreatures|cpu=1"), "the demo's CPU load rising past 10");
        }
    }

    [Fact]
    public void SensingReadsTheMachinesMemoryLoad()
    {
        using (Desktop d = new Desktop(""))
        {
            string title = d.Title(d.Strip());
            Assert.Matches(Desktop.Status, title);
            string info = File.ReadAllText("/proc/meminfo");
            Func<string, double> kb = k => double.Parse(Regex.Match(info, k + @":\s+(\d+)").Groups[1].Value);
            // The expected load is the share of MemTotal that is not MemAvailable, and the title
            // may differ from it by up to 10 points.
            double load = 100 * (1 - kb("MemAvailable") / kb("MemTotal"));
            Assert.InRange(int.Parse(Regex.Match(title, @"ram=(\d+)").Groups[1].Value), load - 10, load + 10);
        }
    }

    [Fact]
    public void AnIdleUserPutsItToSleepAndComingBackWakesIt()
    {
        string idle = Path.GetTempFileName();
        // The idle file starts at 1000 and is later set to 0, so the user appears to leave and
        // then come back.
        File.WriteAllText(idle, "1000");
        using (Desktop d = new Desktop("--sleep-after 2 --idle-file " + idle))
        {
            string id = d.Strip();
            Desktop.Until(() => Regex.IsMatch(d.Title(id), @"ram=\d+\|\w+\|asleep$"), "asleep", 40);
            File.WriteAllText(idle, "0");
            Desktop.Until(() => Regex.IsMatch(d.Title(id), @"ram=\d+\|\w+\|startled$"), "startled");
        }
        File.Delete(idle);
    }

    [Fact]
    public void HoverAndClickShowABubble()
    {
        using (Desktop d = new Desktop(""))
        {
            Rectangle r = d.Bounds(d.Strip());
            // Points 24 pixels into the strip, inside its first cell.
            d.Xdotool("mousemove " + (r.X + 24) + " " + (r.Y + 24));
            Desktop.Until(() => d.Visible(Bubble) != null, "hover bubble");
            d.Xdotool("mousemove 10 10");
            Desktop.Until(() => d.Visible(Bubble) == null, "hover bubble closed");
            d.Xdotool("mousemove " + (r.X + 24) + " " + (r.Y + 24) + " click 1");
            Desktop.Until(() => d.Visible(Bubble) != null, "click bubble");
            // A second click, at the same spot, closes the click bubble.
            d.Xdotool("click 1");
            Desktop.Until(() => d.Visible(Bubble) == null, "click bubble closed");
        }
    }

    [Fact]
    public void EventsSpeakWhenChatty()
    {
        using (Desktop d = new Desktop("--demo"))
        {
            d.Strip();
            Desktop.Until(() => d.Visible(Bubble) != null, "a stressed bubble in the demo", 40);
        }
    }

    [Fact]
    public void HelloComesOnTheFirstRunOnly()
    {
        using (Desktop d = new Desktop("", ""))
        {
            d.Strip();
            Desktop.Until(() => d.Visible(Bubble) != null, "hello");
            Assert.Contains("Welcomed=True", File.ReadAllText(d.Ini));
        }
    }

    [Fact]
    public void DraggingMovesTheStripAndTheOffsetIsSaved()
    {
        using (Desktop d = new Desktop(""))
        {
            string id = d.Strip();
            Rectangle r = d.Bounds(id);
            // The hover bubble shows that the pointer's messages reach the strip; the press is
            // read before the pointer moves on.
            d.Xdotool("mousemove " + (r.X + 24) + " " + (r.Y + 24));
            Desktop.Until(() => d.Visible(Bubble) != null, "hover bubble");
            // Presses, moves 100 px left, then 140 px more, and releases, so the strip should end
            // 240 px left of where it started.
            d.Xdotool("mousedown 1 sleep 1 mousemove " + (r.X - 76) + " " + (r.Y + 24)
                + " sleep 0.5 mousemove " + (r.X - 216) + " " + (r.Y + 24) + " sleep 0.5 mouseup 1");
            Desktop.Until(() => d.Bounds(id).X == r.X - 240, "strip moved by 240 px");
            // The new offset must reach the file; the test only checks that it starts with 5.
            Desktop.Until(() => File.ReadAllText(d.Ini).Contains("Offset=5"), "offset saved");
        }
    }

    [Fact]
    public void TheStripKeepsClearOfTaskbarButtons()
    {
        // The button spans x 1000 to 1060, so the strip's right edge must stop at least 4 px
        // before it.
        using (Desktop d = new Desktop("", buttons: "1000,752,60,48"))
        {
            string id = d.Strip();
            Desktop.Until(() => d.Bounds(id).Right <= 1000 - 4, "strip left of the button");
        }
    }

    [Fact]
    public void AFullscreenWindowHidesTheStrip()
    {
        using (Desktop d = new Desktop(""))
        {
            d.Strip();
            // A borderless 1280x800 window at the origin covers the whole screen.
            using (Process full = d.Start("xmessage", "-bw 0 -geometry 1280x800+0+0 full"))
            {
                string id = null;
                Desktop.Until(() => (id = d.Visible("^xmessage$")) != null, "fullscreen window");
                d.Xdotool("windowfocus " + id);
                Desktop.Until(() => d.Visible(@"^TaskbarCreatures\|") == null, "strip hidden");
                full.Kill();
            }
        }
    }

    [Fact]
    public void DoubleClickOpensTaskManager()
    {
        using (Desktop d = new Desktop(""))
        {
            Rectangle r = d.Bounds(d.Strip());
            // Two clicks 80 ms apart form a double click; the log file appearing shows that Task
            // Manager was launched.
            d.Xdotool("mousemove " + (r.X + 24) + " " + (r.Y + 24) + " click --repeat 2 --delay 80 1");
            Desktop.Until(() => File.Exists(d.TaskManagerLog), "taskmgr opened");
        }
    }

    [Fact]
    public void TheMenuTurnsTheNumbersOff()
    {
        using (Desktop d = new Desktop(""))
        {
            string id = d.Strip();
            Rectangle r = d.Bounds(id);
            // Under Mono the arrow keys also stop on the two status titles.
            d.Xdotool("mousemove " + (r.X + 24) + " " + (r.Y + 24) + " click 3 sleep 1 key Down Down Down Return");
            // Without the numbers, the strip shrinks to two 48-pixel cells plus 5 pixels.
            Desktop.Until(() => d.Bounds(id).Width == 2 * 48 + 5, "the strip without numbers");
            Assert.Contains("ShowLabels=False", File.ReadAllText(d.Ini));
        }
    }
}
