/*
 * Tests LayoutCalc against a 1280x48 bottom taskbar on a 1280x800 screen, with the tray starting
 * at x=1088. Bar(top) moves only the bar's vertical position: at 752 the bar sits flush with the
 * screen's bottom edge, and at 780 it runs 28 pixels below it.
 */
using System.Drawing;
using TaskbarCreatures;
using Xunit;

public class LayoutTests
{
    static TaskbarInfo Bar(int top)
    {
        return new TaskbarInfo
        {
            Bounds = new Rectangle(0, top, 1280, 48),
            Screen = new Rectangle(0, 0, 1280, 800),
            Tray = new Rectangle(1088, top, 192, 48),
            Edge = TaskbarEdge.Bottom,
        };
    }

    [Fact]
    public void DragIsClampedBetweenTheTrayAndTheBarsStart()
    {
        // With no offset, the strip's window spans x 906 to 1081 and ends 7 pixels left of the
        // tray.
        CreatureLayout l = LayoutCalc.Compute(Bar(752), true, 0);
        Assert.Equal(new Rectangle(906, 752, 175, 48), l.Window);
        Assert.Equal(1, l.HitIndex(new Point(100, 10)));
        // A negative offset is clamped to 0.
        Assert.Equal(0, LayoutCalc.Compute(Bar(752), true, -3).EffectiveOffset);
        CreatureLayout far = LayoutCalc.Compute(Bar(752), true, 1000);
        Assert.Equal(0, far.Window.Left);
        // An offset of 1000 stops where the window reaches x=0, and the reported offset is that
        // 906-pixel shift divided by 48.
        Assert.Equal(906 / 48.0, far.EffectiveOffset);
    }

    [Fact]
    public void ButtonsMoveTheStripDropTheNumbersOrLeaveNoRoom()
    {
        Rectangle[] one = { new Rectangle(950, 752, 50, 48) };
        // A button at 950–1000 overlaps the strip and pulls its right edge to 945, 5 pixels left
        // of the button.
        Assert.Equal(945, LayoutCalc.Compute(Bar(752), true, 0, one).Window.Right);

        Rectangle[] crowded = { new Rectangle(0, 752, 600, 48), new Rectangle(610, 752, 350, 48) };
        CreatureLayout l = LayoutCalc.Compute(Bar(752), true, 0, crowded);
        // With buttons covering 0–960, there is room for the creatures only if their labels are
        // left out.
        Assert.True(l.LabelsDropped);
        Assert.False(l.Blocked);

        Rectangle[] full = { crowded[0], crowded[1], new Rectangle(1000, 752, 40, 48) };
        // Adding a button at 1000–1040 leaves no room at all.
        Assert.True(LayoutCalc.Compute(Bar(752), true, 0, full).Blocked);
    }

    [Fact]
    public void ASlidAwayBarCountsAsHidden()
    {
        Assert.True(LayoutCalc.TaskbarShown(Bar(752)));
        Assert.False(LayoutCalc.TaskbarShown(Bar(780)));
        Assert.Equal(TaskbarEdge.Right, LayoutCalc.EdgeOf(new Rectangle(1232, 0, 48, 800), new Rectangle(0, 0, 1280, 800)));
    }
}
