/*
 * Checks that the show keeps one window per monitor as the reported monitor layout changes: a
 * resized monitor keeps its window, an unplugged one has its window disposed, and an empty report
 * leaves the windows alone.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace NorreTix.Tests
{
    public class ShowTests
    {
        [Fact]
        public void ReconcileKeepsReusesAndRetiresWindowsAsMonitorsChange()
        {
            List<Rectangle> monitors = new List<Rectangle> { new Rectangle(0, 0, 800, 600), new Rectangle(800, 0, 640, 480) };
            ShowController show = new ShowController(new Settings { Folders = new string[0] }, null, null);
            // Each call returns a copy of the list, so the edits below are seen on the next
            // Reconcile.
            show.MonitorSource = () => new List<Rectangle>(monitors);
            show.Background = true;
            show.Reconcile();
            List<SlideWindow> first = new List<SlideWindow>(show.Windows);
            Assert.Equal(monitors, first.ConvertAll(w => w.Area));

            monitors[1] = new Rectangle(800, 0, 1024, 768);         // resized: its window follows
            show.Reconcile();
            // A resize keeps the same window objects in the same order, and only the area moves.
            Assert.Equal(first, show.Windows);
            Assert.Equal(monitors[1], first[1].Area);

            monitors.RemoveAt(0);                                   // unplugged: its window goes
            show.Reconcile();
            Assert.Equal(new[] { first[1] }, show.Windows);
            Assert.True(first[0].IsDisposed);

            // An empty report is treated as no information, not as every monitor being gone.
            monitors.Clear();                                       // none reported: nothing changes
            show.Reconcile();
            Assert.Single(show.Windows);
            // The remaining window is retired by hand so the test leaves nothing open.
            first[1].Retire();
        }
    }
}
