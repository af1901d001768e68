/*
 * Keeps the user's choices with their defaults and moves them to and from a file of Key=Value
 * lines. Load starts from the defaults and overwrites only the keys it can parse. Save writes
 * every field to the Path the settings were loaded from, using invariant formats so that a reload
 * reads back the same values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace TaskbarCreatures
{
    // What the user chose, as plain Key=Value lines in settings.ini.
    internal sealed class Settings
    {
        public bool ShowLabels = true;
        public bool Chatty = true;
        /// <summary>300 is the menu's 5분.</summary>
        public int SleepAfterSeconds = 300;
        /// <summary>
        /// Starts at 0. Save writes it with the round-trip "R" format, so a reload gives back the
        /// exact double.
        /// </summary>
        public double Offset;
        public bool Welcomed;
        public AutostartMark AutostartMark;

        /// <summary>Where Load read from and Save writes to.</summary>
        public string Path;

        public static string DefaultPath
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TaskbarCreatures", "settings.ini");
            }
        }

        // A missing file or a bad line leaves the defaults for what it lacks.
        public static Settings Load(string path)
        {
            // Path is set even when reading fails, so a later Save creates the file there.
            Settings s = new Settings { Path = path };
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception) { return s; }
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (string line in lines)
            {
                // The line splits at the first '=' only, so a value may itself contain '='. Lines
                // with no '=' at all are skipped.
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                bool b; int n; double d; AutostartMark m;
                // Unknown keys and values that fail to parse are ignored, and a key given twice
                // keeps its last good value; bool.TryParse accepts True or False in any case.
                if (key == "ShowLabels" && bool.TryParse(value, out b)) s.ShowLabels = b;
                else if (key == "Chatty" && bool.TryParse(value, out b)) s.Chatty = b;
                else if (key == "SleepAfterSeconds" && int.TryParse(value, NumberStyles.Integer, inv, out n)) s.SleepAfterSeconds = n;
                else if (key == "Offset" && double.TryParse(value, NumberStyles.Float, inv, out d)) s.Offset = d;
                else if (key == "Welcomed" && bool.TryParse(value, out b)) s.Welcomed = b;
                else if (key == "AutostartMark" && Enum.TryParse(value, out m)) s.AutostartMark = m;
            }
            return s;
        }

        // A save that fails must not end the program; the choices then
        // last until it closes.
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("ShowLabels=").Append(ShowLabels).AppendLine();
            sb.Append("Chatty=").Append(Chatty).AppendLine();
            sb.Append("SleepAfterSeconds=").Append(SleepAfterSeconds.ToString(CultureInfo.InvariantCulture)).AppendLine();
            sb.Append("Offset=").Append(Offset.ToString("R", CultureInfo.InvariantCulture)).AppendLine();
            sb.Append("Welcomed=").Append(Welcomed).AppendLine();
            // The enum is written by name, which is what Enum.TryParse in Load reads back.
            sb.Append("AutostartMark=").Append(AutostartMark).AppendLine();
            try
            {
                // On the first save this creates the TaskbarCreatures folder under application
                // data.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                File.WriteAllText(Path, sb.ToString());
            }
            catch (Exception)
            {
            }
        }
    }
}
