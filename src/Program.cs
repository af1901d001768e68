/*
 * Parses the options, loads settings from the default path, applies the autostart default for this
 * executable, then runs the creature window on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace TaskbarCreatures
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Options options = Options.Parse(args);
            Settings settings = Settings.Load(Settings.DefaultPath);
            AutostartDefault.Apply(settings, Application.ExecutablePath);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CreatureWindow(settings, options));
        }
    }
}
