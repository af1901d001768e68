// Stand-in for UI Automation (UIAutomationTypes.dll with -d:TYPES,
// UIAutomationClient.dll without): only the members TaskbarScanner uses.
// The stand-in taskbar (FindWindow "Shell_TrayWnd") has one Button
// descendant per TBC_TASKBAR_BUTTONS entry "x,y,w,h;x,y,w,h".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
#if TYPES
    public class AutomationProperty { }
    public class ControlType { public static readonly ControlType Button = new ControlType(); }
    public enum TreeScope { Descendants = 4 }
#else
    public enum AutomationElementMode { None = 0 }
    public abstract class Condition { }
    public class PropertyCondition : Condition
    {
        internal AutomationProperty P; internal object V;
        public PropertyCondition(AutomationProperty property, object value) { P = property; V = value; }
    }
    public sealed class CacheRequest
    {
        public AutomationElementMode AutomationElementMode { get; set; }
        public void Add(AutomationProperty property) { }
        public IDisposable Activate() { return new Done(); }
        sealed class Done : IDisposable { public void Dispose() { } }
    }
    public sealed class AutomationElementCollection : IEnumerable
    {
        internal List<AutomationElement> L = new List<AutomationElement>();
        public IEnumerator GetEnumerator() { return L.GetEnumerator(); }
    }
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty BoundingRectangleProperty = new AutomationProperty();
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string c, string n);
        IntPtr h; Rect r;

        public struct AutomationElementInformation
        {
            internal Rect R;
            public Rect BoundingRectangle { get { return R; } }
        }
        public AutomationElementInformation Cached { get { return new AutomationElementInformation { R = r }; } }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) throw new ArgumentException("hwnd");
            return new AutomationElement { h = hwnd };
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            var all = new AutomationElementCollection();
            var c = condition as PropertyCondition;
            if (h == IntPtr.Zero || h != FindWindow("Shell_TrayWnd", null) || (scope & TreeScope.Descendants) == 0
                || c == null || c.P != ControlTypeProperty || c.V != ControlType.Button)
                return all;
            foreach (var s in (Environment.GetEnvironmentVariable("TBC_TASKBAR_BUTTONS") ?? "").Split(';'))
            {
                var n = s.Split(',');
                double x, y, w, ht;
                if (n.Length == 4 && double.TryParse(n[0], out x) && double.TryParse(n[1], out y)
                    && double.TryParse(n[2], out w) && double.TryParse(n[3], out ht) && w > 0 && ht > 0)
                    all.L.Add(new AutomationElement { r = new Rect(x, y, w, ht) });
            }
            return all;
        }
    }
#endif
}
