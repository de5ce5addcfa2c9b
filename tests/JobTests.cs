using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static SyviLix.RevitSwitchBack.Tests.Revit;

namespace SyviLix.RevitSwitchBack.Tests
{
    /// <summary>
    /// One test for each job of shared/JOBS.md, through the add-in as the stand-in host runs it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Start_logs_and_links_at_once_on_a_fresh_request()
        {
            Assert.Contains("★ 애드인 버전: 2026.11.22.1", StartupLog);
            Assert.Contains("★ DLL 위치: ", StartupLog);
            Assert.Contains("통신 폴더: " + SwitchBackPaths.Dir, StartupLog);
            Assert.Contains("ExternalEvent 생성 완료", StartupLog);
            Assert.Contains("역방향 파일 감시 시작", StartupLog);
            Assert.Contains("감시 켬 (Revit 시작", StartupLog);
            // The acknowledgement written at startup ends with a tab and the version, the same
            // version the log reports.
            Assert.EndsWith("\tVER=2026.11.22.1", AckAfterStartup);
        }

        [Fact]
        public void Request_links_when_fresh_and_deleting_it_unlinks()
        {
            Linked();
            // Deleting the request is enough to unlink: the acknowledgement goes away and watching
            // stops.
            File.Delete(SwitchBackPaths.RequestPath);
            WaitFor(() => !File.Exists(SwitchBackPaths.AckPath));
            Assert.False(SwitchBackApp.IsWatching);

            // Aged outside the watched *.txt names, then moved in: older than 60 s does not link.
            string aged = SwitchBackPaths.RequestPath + ".old";
            File.WriteAllText(aged, "");
            File.SetLastWriteTime(aged, System.DateTime.Now.AddSeconds(-61));
            // File.Move keeps the 61-second-old write time, so the request arrives already too old
            // to link.
            File.Move(aged, SwitchBackPaths.RequestPath);
            // This gives the watcher a second to react, so the missing acknowledgement shows it
            // refused the request rather than never saw it.
            Thread.Sleep(1000);
            Assert.False(File.Exists(SwitchBackPaths.AckPath));

            // A newly written file has a current write time, so it links.
            File.WriteAllText(SwitchBackPaths.RequestPath, "");
            WaitFor(() => File.Exists(SwitchBackPaths.AckPath));
            Assert.Matches(@"^Revit 연결됨 \d\d:\d\d:\d\d\tVER=2026\.11\.22\.1$", File.ReadAllText(SwitchBackPaths.AckPath));
        }

        [Fact]
        public void Basic_view_turns_and_zooms_the_active_3D_view()
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            string shown = Command(ui, "SELECT\tx DIR=1,0,0,0,0,1\n1001\n1002\n", "\n");

            Assert.Contains("객체를 찾았습니다. 어떻게 볼까요?", shown);
            Assert.Equal(new long[] { 1001, 1002 }, Selected(ui));
            View3D view = (View3D)ui.ActiveUIDocument.ActiveView;
            Assert.Equal("{3D}", view.Name);
            // 180° plus the sample's 30° to true north.
            Near(view.GetOrientation().ForwardDirection, -0.866, -0.5, 0);
            // The eye stays at the stub's starting position; only the direction turns.
            Near(view.GetOrientation().EyePosition, -50, -50, 50);
            // The two boxes together span (0,0,0) to (21,6,3), so these corners are that span
            // widened by 2 on every side.
            Near(Zoom(ui, view)[0], -2, -2, -2);
            Near(Zoom(ui, view)[1], 23, 8, 5);
        }

        [Fact]
        public void Basic_view_of_elements_not_shown_finds_a_view_when_asked()
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            string shown = Command(ui, "SELECT\tx DIR=1,0,0,0,0,1\n1004\n", "1\n1\n");

            // 1004 is shown only by the plan "Level 1", not by the active {3D} view, which is what
            // raises this dialog.
            Assert.Contains("선택한 객체가 현재 뷰에 보이지 않습니다.", shown);
            View plan = ui.ActiveUIDocument.ActiveView;
            Assert.Equal("Level 1", plan.Name);
            Assert.Equal(new long[] { 1004 }, Selected(ui));
            // Door 1's box (5,0,0) to (6,1,2), widened by 2 on every side, gives (3,-2,-2) and
            // (8,3,4).
            Near(Zoom(ui, plan)[0], 3, -2, -2);
            Near(Zoom(ui, plan)[1], 8, 3, 4);

            // 1005 is shown in no view.
            shown = Command(ui, "SELECT\tx\n1005\n", "1\n1\n");
            // The selection is still set, even though no view could be found.
            Assert.Contains("이 객체가 보이는 뷰를 자동으로 찾지 못했습니다.", shown);
            Assert.Equal(new long[] { 1005 }, Selected(ui));
        }

        [Fact]
        public void Closing_either_dialog_keeps_the_selection_only()
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            View view = ui.ActiveUIDocument.ActiveView;
            Command(ui, "SELECT\tx DIR=1,0,0,0,0,1\n1001\n", "close\n");
            Assert.Equal(new long[] { 1001 }, Selected(ui));
            Assert.Null(Zoom(ui, view));
            // 0.577 is 1/√3, the stub's starting forward (1,1,-1) normalized, so closing the
            // dialog left the view unturned.
            Near(((View3D)view).GetOrientation().ForwardDirection, 0.577, 0.577, -0.577);

            // After answer 1, the second answer 2 goes to the not-visible dialog; the assertions
            // show it leaves the active view and its zoom alone.
            Command(ui, "SELECT\tx DIR=1,0,0,0,0,1\n1004\n", "1\n2\n");
            Assert.Equal(new long[] { 1004 }, Selected(ui));
            Assert.Same(view, ui.ActiveUIDocument.ActiveView);
            Assert.Null(Zoom(ui, view));
        }

        [Fact]
        public void Box_view_is_a_new_cropped_3D_view_and_a_second_closes_the_first_window()
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            int mark = LogMark();
            Command(ui, "SELECT\tx DIR=1,0,0,0,0,1\n1001\n1002\n", "2\n");

            View3D box = (View3D)ui.ActiveUIDocument.ActiveView;
            // The box view is a new view, not {3D}, so its name follows the add-in's own pattern.
            Assert.Matches(@"^Plus 스위치백 \d{4}-\d{6}$", box.Name);
            Assert.True(box.IsSectionBoxActive);
            // 8% of the largest extent, 21.
            Near(box.GetSectionBox().Min, -1.68, -1.68, -1.68);
            // 8% of 21 is 1.68, so the union (0,0,0) to (21,6,3) grows to (-1.68,-1.68,-1.68) and
            // (22.68,7.68,4.68).
            Near(box.GetSectionBox().Max, 22.68, 7.68, 4.68);
            Assert.Equal(ViewDetailLevel.Fine, box.DetailLevel);
            Assert.Equal(DisplayStyle.Shading, box.DisplayStyle);
            // LogSince(mark) limits the check to log lines written during this command.
            Assert.Contains("스코프 박스 숨김 처리", LogSince(mark));
            Near(box.GetOrientation().ForwardDirection, -0.866, -0.5, 0);
            Near(Zoom(ui, box)[0], -1.68, -1.68, -1.68);
            Near(Zoom(ui, box)[1], 22.68, 7.68, 4.68);
            Assert.Equal(new long[] { 1001, 1002 }, Selected(ui));

            Command(ui, "SELECT\tx\n1004\n", "2\n");
            View3D second = (View3D)ui.ActiveUIDocument.ActiveView;
            // The pattern also accepts a four-hex-digit suffix; the stub's View.Name setter throws
            // on a name another view already uses.
            Assert.Matches(@"^Plus 스위치백 \d{4}-\d{6}(-[0-9a-f]{4})?$", second.Name);
            // A margin of at least 1.
            Near(second.GetSectionBox().Min, 4, -1, -1);
            // Door 1's largest extent is 2, and 8% of it is 0.16, so the margin of 1 applies
            // instead: (5,0,0) to (6,1,2) becomes (4,-1,-1) to (7,2,3).
            Near(second.GetSectionBox().Max, 7, 2, 3);
            IList<UIView> open = ui.ActiveUIDocument.GetOpenUIViews();
            // The first box view's window is closed, while the view itself remains in the
            // document.
            Assert.DoesNotContain(open, u => u.ViewId == box.Id);
            Assert.Contains(open, u => u.ViewId == second.Id);
        }

        [Theory]
        [InlineData(4001, "· 파일: Other Building")]
        [InlineData(3001, "· 링크 파일: Structure Link")]
        // 5001 is only in a family document, which is not searched.
        [InlineData(5001, "현재 모델에는 해당 객체를 찾을 수 없습니다.")]
        public void Ids_outside_the_active_document_name_where_they_are(int id, string message)
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            // No dialog answers are given, because these ids end in a message and no selection.
            string shown = Command(ui, "SELECT\tx\n" + id + "\n", "");
            Assert.Contains(message, shown);
            Assert.Empty(Selected(ui));
        }

        [Fact]
        public void Pull_writes_the_title_and_the_selected_ids()
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            ui.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(1001), new ElementId(1003) });
            string[] result = Pull(ui);
            // The header holds a millisecond timestamp and the active document's title, separated
            // by tabs.
            Assert.Matches(@"^RESULT\t\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\tSample Project$", result[0]);
            // The ids follow the header one per line, in selection order.
            Assert.Equal(new[] { "1001", "1003" }, result.Skip(1));
        }

        [Fact]
        public void Pull_writes_at_most_200_ids()
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            ui.ActiveUIDocument.Selection.SetElementIds(Enumerable.Range(1, 250).Select(i => new ElementId(i)).ToList());
            // 250 selected ids give 201 lines: the header plus the first 200. The ids need not
            // exist in the model.
            Assert.Equal(201, Pull(ui).Length);
        }

        private static string[] Pull(UIApplication ui)
        {
            // Deleting the old result first means the wait can be satisfied only by a new one.
            File.Delete(SwitchBackPaths.PullResultPath);
            File.WriteAllText(SwitchBackPaths.PullRequestPath, "");
            Pump(ui, "", () => File.Exists(SwitchBackPaths.PullResultPath));
            // The add-in consumes the request file once it has answered it.
            Assert.False(File.Exists(SwitchBackPaths.PullRequestPath));
            return File.ReadAllLines(SwitchBackPaths.PullResultPath);
        }

        [Fact]
        public void Manual_off_unlinks_until_switched_on()
        {
            Linked();
            SwitchBackApp.StopWatching();
            // StopWatching removes the acknowledgement immediately, with no wait.
            Assert.False(File.Exists(SwitchBackPaths.AckPath));
            File.WriteAllText(SwitchBackPaths.RequestPath, "");
            Thread.Sleep(1000);
            Assert.False(File.Exists(SwitchBackPaths.AckPath));
            Assert.False(SwitchBackApp.IsWatching);

            SwitchBackApp.StartWatching();
            Assert.True(SwitchBackApp.IsWatching);
            // StartWatching links at once, even though the request was written while watching was
            // off.
            Assert.True(File.Exists(SwitchBackPaths.AckPath));
        }

        [Fact]
        public void Wrong_header_deletes_the_command_and_selects_nothing()
        {
            UIApplication ui = RevitHost.Program.SampleModel();
            int mark = LogMark();
            Command(ui, "HELLO\n1001\n", "");
            // A header other than SELECT stops the command before any id line is read.
            Assert.Empty(Selected(ui));
            Assert.Contains("헤더가 SELECT 아님: 'HELLO'", LogSince(mark));
        }
    }
}
