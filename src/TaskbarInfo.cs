/*
 * Taskbar placement: its bounds, the screen, the tray area, and the docked edge.
 */
using System.Drawing;

namespace TaskbarCreatures
{
    public enum TaskbarEdge { Bottom, Top, Left, Right }

    public struct TaskbarInfo
    {
        public Rectangle Bounds;
        public Rectangle Screen;
        public Rectangle Tray;
        public TaskbarEdge Edge;
    }
}
