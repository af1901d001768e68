/*
 * Two creature kinds and a plain value snapshot of the fields used to show one creature.
 */
namespace TaskbarCreatures
{
    public enum CreatureKind { Cpu, Ram }

    public struct CreatureView
    {
        public CreatureKind Kind;
        public Mood Mood;
        public bool Asleep;
        public bool Startled;
        public double StartleAge;
        public double Load;
        public double Time;
        public bool LightTheme;
    }
}
