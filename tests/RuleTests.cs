/*
 * Tests that each sample a fresh model and send a select command through the shared helpers, which
 * write it into the shared folder and pump the raised events until the command file is consumed.
 * Each test then checks the active 3D view's orientation or zoom, the selection, or the log
 * written since a mark. The north offset file is deleted in a finally block, so a failed command
 * does not leave a turn for later tests.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static SyviLix.RevitSwitchBack.Tests.Revit;

namespace SyviLix.RevitSwitchBack.Tests
{
    /// <summary>
    /// The rules and branches that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("DIR=1,0,0")]
        [InlineData("DIR=1,0,x,0,0,1")]
        public void A_direction_without_six_numbers_leaves_the_view_unturned(string dir)
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            int mark = LogMark();
            Command(ui, "SELECT\tx " + dir + "\n1001\n", "1\n");
            View3D view = (View3D)ui.ActiveUIDocument.ActiveView;
            // A direction without six numbers leaves the starting forward of about (0.577, 0.577,
            // -0.577), which is (1,1,-1) normalized.
            Near(view.GetOrientation().ForwardDirection, 0.577, 0.577, -0.577);
            Assert.NotNull(Zoom(ui, view));
            Assert.Contains("방위 정보 없음", LogSince(mark));
        }

        /// <summary>
        /// Worked case: offset 90 turns forward (1,0,0) to (0,1,0). In the second case, up
        /// (0.6,0,0.8) minus its part along forward (1,0,0) leaves (0,0,0.8), which normalizes to
        /// (0,0,1).
        /// </summary>
        [Theory]
        [InlineData("90", "1,0,0,0,0,1", 0, 1, 0, 0, 0, 1)]
        [InlineData("0", "1,0,0,0.6,0,0.8", 1, 0, 0, 0, 0, 1)]
        // Up along forward: world Y stands in for it when looking down.
        [InlineData("0", "0,0,-1,0,0,1", 0, 0, -1, 0, 1, 0)]
        public void North_offset_file_sets_the_turn_and_up_is_made_perpendicular(string offset, string dir,
            double fx, double fy, double fz, double ux, double uy, double uz)
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            File.WriteAllText(NorthOffsetPath, offset);
            try
            {
                Command(ui, "SELECT\tx DIR=" + dir + "\n1001\n", "1\n");
            }
            finally
            {
                File.Delete(NorthOffsetPath);
            }
            ViewOrientation3D orientation = ((View3D)ui.ActiveUIDocument.ActiveView).GetOrientation();
            Near(orientation.ForwardDirection, fx, fy, fz);
            Near(orientation.UpDirection, ux, uy, uz);
            // The eye position is the same in every case, so only forward and up change.
            Near(orientation.EyePosition, -50, -50, 50);
        }

        [Fact]
        public void A_command_without_ids_is_deleted_and_an_empty_one_kept()
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            int mark = LogMark();
            // "abc" holds no id, so the command file is deleted and the log reports it.
            Command(ui, "SELECT\tx\nabc\n", "");
            Assert.Contains("유효한 ElementId 없음", LogSince(mark));

            File.WriteAllText(SwitchBackPaths.CommandPath, "");
            // An empty command file is logged but kept, so the test waits on the log rather than
            // the file and then deletes the file itself.
            Pump(ui, "", () => LogSince(mark).Contains("command 파일이 비어있음"));
            Assert.True(File.Exists(SwitchBackPaths.CommandPath));
            File.Delete(SwitchBackPaths.CommandPath);
            Assert.Empty(Selected(ui));
        }
    }
}
