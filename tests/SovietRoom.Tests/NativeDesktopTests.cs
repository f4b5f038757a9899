/*
 * Tests the choice of desktop window that hosts the room, using window lists that mimic two shell
 * layouts, along with the checks on icon rectangles, icon states and which window classes count as
 * covering the room.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace SovietRoom.Tests
{
    public class NativeDesktopTests
    {
        /// <summary>
        /// These are the Win32 extended window style bits for no redirection bitmap and layered,
        /// written onto the fake windows.
        /// </summary>
        private const long NoRedirectionBitmap = 0x00200000;
        private const long Layered = 0x00080000;

        /// <summary>
        /// Builds a visible fake window; a parent of 0 marks a top-level window.
        /// </summary>
        private static DesktopWindowInfo Window(int handle, int parent, string className, uint process, long extendedStyle)
        {
            return new DesktopWindowInfo { Handle = new IntPtr(handle), Parent = new IntPtr(parent), ClassName = className, ProcessId = process, ExtendedStyle = extendedStyle, Visible = true };
        }

        /// <summary>
        /// In this layout Progman holds the layered shell view and then a WorkerW, all in process
        /// 7.
        /// </summary>
        private static List<DesktopWindowInfo> LayeredProgman()
        {
            return new List<DesktopWindowInfo>
            {
                Window(1, 0, "Progman", 7, NoRedirectionBitmap),
                Window(2, 1, "SHELLDLL_DefView", 7, Layered),
                Window(3, 1, "WorkerW", 7, 0)
            };
        }

        /// <summary>
        /// In this top-level list a foreign Notepad comes first, WorkerW 11 holds the shell view,
        /// and WorkerW 13 and Progman follow.
        /// </summary>
        private static List<DesktopWindowInfo> WallpaperWorker()
        {
            return new List<DesktopWindowInfo>
            {
                Window(10, 0, "Notepad", 9, 0),
                Window(11, 0, "WorkerW", 7, 0),
                Window(12, 11, "SHELLDLL_DefView", 7, 0),
                Window(13, 0, "WorkerW", 7, 0),
                Window(14, 0, "Progman", 7, 0)
            };
        }

        [Fact]
        public void TrySelectPutsTheSurfaceBetweenTheLayeredShellViewAndItsWorker()
        {
            DesktopSurfacePlan plan;
            // The plan parents the surface to Progman and places it after shell view 2, so it sits
            // between that view and worker 3.
            Assert.True(DesktopSurfacePolicy.TrySelect(LayeredProgman(), out plan));
            Assert.Equal(new IntPtr(1), plan.Parent);
            Assert.Equal(new IntPtr(2), plan.InsertAfter);
            Assert.Equal(new IntPtr(3), plan.Worker);
            Assert.True(plan.Layered);
        }

        [Fact]
        public void TrySelectTakesTheWorkerAfterTheShellViewContainer()
        {
            DesktopSurfacePlan plan;
            // The chosen parent is WorkerW 13, the window right after the WorkerW that holds shell
            // view 12.
            Assert.True(DesktopSurfacePolicy.TrySelect(WallpaperWorker(), out plan));
            Assert.Equal(new IntPtr(13), plan.Parent);
            Assert.Equal(new IntPtr(12), plan.ShellView);
            Assert.Equal(7u, plan.ProcessId);
            Assert.False(plan.Layered);
        }

        [Fact]
        public void TrySelectRefusesAnUnsafeDesktop()
        {
            DesktopSurfacePlan plan;
            List<DesktopWindowInfo> noProgman = WallpaperWorker();
            // Index 4 is Progman, so this list has no Progman at all.
            noProgman.RemoveAt(4);
            Assert.False(DesktopSurfacePolicy.TrySelect(noProgman, out plan));

            List<DesktopWindowInfo> workerHoldsView = LayeredProgman();
            // A second shell view inside worker 3 makes the layout ambiguous, so it is refused.
            workerHoldsView.Add(Window(4, 3, "SHELLDLL_DefView", 7, 0));
            Assert.False(DesktopSurfacePolicy.TrySelect(workerHoldsView, out plan));

            List<DesktopWindowInfo> foreign = WallpaperWorker();
            // Worker 13 now belongs to process 8, not the shell's process 7.
            foreign[3].ProcessId = 8;
            Assert.False(DesktopSurfacePolicy.TrySelect(foreign, out plan));
            // After a refusal the plan is null.
            Assert.Null(plan);
        }

        [Fact]
        public void IconRectanglesAndStatesAreCheckedBeforeUse()
        {
            Rectangle rectangle;
            Assert.True(DesktopIcons.TryCreateRectangle(10, 20, 30, 40, out rectangle));
            Assert.Equal(new Rectangle(10, 20, 30, 40), rectangle);
            // A zero width or negative height is refused.
            Assert.False(DesktopIcons.TryCreateRectangle(10, 20, 0, 40, out rectangle));
            Assert.False(DesktopIcons.TryCreateRectangle(10, 20, 30, -1, out rectangle));
            // 2147483000 + 1000 is larger than int.MaxValue, so the right edge would overflow and
            // the rectangle is refused.
            Assert.False(DesktopIcons.TryCreateRectangle(2147483000, 0, 1000, 10, out rectangle));

            bool visible;
            // State 0 reads as visible, and the 0x8000 and 0x10000 bits each read as hidden.
            Assert.True(DesktopIcons.TryGetVisibleState(0, out visible));
            Assert.True(visible);
            Assert.True(DesktopIcons.TryGetVisibleState(0x00008000, out visible));
            Assert.False(visible);
            Assert.True(DesktopIcons.TryGetVisibleState(0x00010000, out visible));
            Assert.False(visible);
            // The string "0" is refused, though the number 0 is accepted.
            Assert.False(DesktopIcons.TryGetVisibleState("0", out visible));
        }

        [Fact]
        public void ShellAndTransientWindowsNeverOccludeTheRoom()
        {
            // Shell windows and short-lived drag, tooltip and shadow windows must not count as
            // covering the room, while an ordinary window class does.
            foreach (string shell in new string[] { "Progman", "WorkerW", "SHELLDLL_DefView", "SysDragImage", "tooltips_class32", "SysShadow" })
                Assert.False(NativeDesktop.ShouldOccludeWindowClass(shell));
            Assert.True(NativeDesktop.ShouldOccludeWindowClass("CabinetWClass"));
        }
    }
}
