/*
 * Brain events and the five mood levels, from Happy to Overwhelmed.
 */
namespace TaskbarCreatures
{
    public enum BrainEvent { None, FellAsleep, WokeUp, GotStressed }
    public enum Mood { Happy, Calm, Busy, Strained, Overwhelmed }
}
