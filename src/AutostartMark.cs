/*
 * Three-state marker with no value, a pending value, and a done value.
 */
namespace TaskbarCreatures
{
    public enum AutostartMark { None, Pending, Done }
}
