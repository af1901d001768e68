using System; using System.Collections.Generic; using System.Drawing; using System.Globalization;
namespace TaskbarCreatures
{
    /// <summary>
    /// None is zero, so a default AutostartMark means no mark.
    /// </summary>
    public enum AutostartMark { None, Pending, Done }
}
