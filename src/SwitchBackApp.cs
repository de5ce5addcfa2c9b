/*
 * Links Revit to a companion program through text files in a shared folder. A fresh request file
 * turns the link on, and an acknowledgement file is written back. Command files are picked up by a
 * folder watcher, or by a three-second polling timer when no watcher could start. Watcher and
 * timer callbacks run off Revit's main thread, so they only check files and raise external events;
 * the API work happens in ExecuteCommandFile and ExecutePull, using the UIApplication passed to
 * them. A select command is searched for in the active document, other open documents and loaded
 * links, then shown by zooming or in a new cropped 3D view turned to a requested direction, while
 * a pull request writes back the current selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SyviLix.RevitSwitchBack
{
    /// <summary>
    /// Every member is static, so one shared state serves the whole Revit session no matter how
    /// many instances of the class exist.
    /// </summary>
    public class SwitchBackApp : IExternalApplication
    {
        /// <summary>
        /// Logged at startup and written after VER= into the acknowledgement file, so the log and
        /// the other side can tell which build answered.
        /// </summary>
        public const string AddinVersion = "2026.11.22.1";

        // 플러그인이 새로 여는 3D 뷰 이름 앞부분(예: Plus 스위치백 1120-0915)
        private const string BoxViewPrefix = "Plus 스위치백 ";

        /// <summary>
        /// Serialises Activate and Deactivate, which can be entered at the same time from the timer
        /// thread, watcher threads and the main thread, so a flag change and its ack file write or
        /// delete happen as one step.
        /// </summary>
        private static readonly object _stateLock = new object();
        /// <summary>
        /// True while linked; volatile because the timer and watcher callbacks read it without
        /// taking the lock. IsWatching exposes it read-only.
        /// </summary>
        private static volatile bool _active = false;
        /// <summary>
        /// Set by StopWatching and cleared only by StartWatching; while it is set, Activate returns
        /// at once, so neither the timer nor the watcher can relink on their own.
        /// </summary>
        private static volatile bool _manualOff = false;
        /// <summary>
        /// 0 or 1 guard used with Interlocked.Exchange so that an overlapping timer tick skips
        /// instead of running OnAliveTimer twice at once.
        /// </summary>
        private static int _timerBusy;
        private static UIApplication _lastUiApp = null;
        /// <summary>
        /// Progress window for the select in flight; every path that closes it also sets it to
        /// null, so later helpers test for null before calling Update.
        /// </summary>
        private static SwitchBackProgress _progress = null;

        private static UIControlledApplication _uiCtrlApp;
        /// <summary>
        /// Created only when no folder watcher exists, either at startup or after a watcher error
        /// that could not be recovered.
        /// </summary>
        private static System.Threading.Timer _aliveTimer;
        /// <summary>
        /// A request file older than this many seconds counts as stale. Example: a file last
        /// written 45 s ago passes, one written 61 s ago does not.
        /// </summary>
        private const int NavisworksAliveSec = 60;

        /// <summary>
        /// Raised by the timer or watcher when a select command file is waiting, so the Revit API
        /// work runs from the handler rather than on a background thread.
        /// </summary>
        private static ExternalEvent _cmdEvent = null;
        private static SwitchBackEventHandler _cmdHandler = null;
        /// <summary>
        /// Six numbers from the latest select header, the viewing direction followed by the up
        /// direction, or null when the header had no usable DIR= field; each command overwrites it
        /// and the view helpers read it later.
        /// </summary>
        private static double[] _requestedDir = null;

        /// <summary>
        /// Null means no watcher is running; OnStartup and the watcher's error handler use this to
        /// decide whether the polling timer is needed.
        /// </summary>
        private static FileSystemWatcher _pullWatcher;
        private static ExternalEvent _pullEvent;
        private static PullEventHandler _pullHandler;

        public static bool IsWatching { get { return _active; } }

        /// <summary>
        /// Order matters: both external events are created before the watcher starts, because
        /// watcher callbacks raise them, and the timer is considered only after the watcher
        /// attempt. Returns Succeeded even when a step fails; each failure is only logged.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            _uiCtrlApp = application;

            RevitLog.Write("=== 애드인 로드됨 (OnStartup) — Revit 시작 시 자동 실행 ===");
            RevitLog.Write("★ 애드인 버전: " + AddinVersion + "  (역방향 'NW에서 찾기' 지원)");
            try
            {
                // 실제 로드된 DLL 경로와 빌드 시각 — Addins 폴더에 옛 버전이 남아 로드되는 경우 확인용
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                RevitLog.Write("★ DLL 위치: " + asm.Location);
                RevitLog.Write("★ DLL 빌드시각: " + File.GetLastWriteTime(asm.Location).ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch { }
            RevitLog.Write("통신 폴더: " + SwitchBackPaths.Dir);

            try
            {
                _cmdHandler = new SwitchBackEventHandler();
                _cmdEvent = ExternalEvent.Create(_cmdHandler);
                RevitLog.Write("ExternalEvent 생성 완료");
            }
            catch (Exception ex)
            {
                RevitLog.Write("ExternalEvent 생성 실패: " + ex.Message);
            }

            // 역방향(Revit→NW) 명령 핸들러 + 폴더 감시 (이벤트 기반, 즉시 응답)
            try
            {
                _pullHandler = new PullEventHandler();
                _pullEvent = ExternalEvent.Create(_pullHandler);
                // StartPullWatcher catches its own errors and leaves _pullWatcher null, so the
                // fallback below is chosen by that field rather than by this catch block.
                StartPullWatcher();
                RevitLog.Write("역방향 파일 감시 시작 (백그라운드에서도 즉시 응답)");
            }
            catch (Exception ex)
            {
                RevitLog.Write("파일 감시 시작 실패(3초 타이머로 대체): " + ex.Message);
            }

            try
            {
                // 파일 감시자가 없을 때만 폴링 타이머(3초 간격)로 대체
                if (_pullWatcher == null)
                {
                    // First tick after 3000 ms, then every 3000 ms; System.Threading.Timer runs
                    // the callback on a thread-pool thread.
                    _aliveTimer = new System.Threading.Timer(OnAliveTimer, null, 3000, 3000);
                    RevitLog.Write("파일 감시자 없음 — 3초마다 연결 요청만 확인");
                }

                // If the companion already refreshed its request file within the last 60 seconds,
                // link right away; otherwise linking waits for the watcher or the timer to see a
                // fresh request.
                if (IsNavisworksOn())
                {
                    Activate("Revit 시작 — Navisworks 스위치백이 이미 켜져 있음");
                }
                else
                {
                    RevitLog.Write("Navisworks 스위치백을 기다림 (그때까지 아무것도 돌지 않음)");
                }
            }
            catch (Exception ex)
            {
                RevitLog.Write("연결 확인 실패: " + ex.Message);
            }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Deletes the ack file through Deactivate so the other side can see that Revit is
            // gone.
            StopWatching();
            return Result.Succeeded;
        }

        /// <summary>
        /// Clears the manual-off flag first, because Activate refuses while it is set; if the
        /// request file is not fresh, linking is left to the watcher or the timer.
        /// </summary>
        public static void StartWatching()
        {
            _manualOff = false;
            if (IsNavisworksOn())
            {
                Activate("수동으로 켬");
            }
            else
            {
                RevitLog.Write("수동으로 켬 — Navisworks 스위치백 창이 열리면 연결됨");
            }
        }

        public static void StopWatching()
        {
            // The flag is set before deactivating so that a watcher event arriving in between is
            // refused by Activate instead of relinking.
            _manualOff = true;
            Deactivate("수동으로 끔 또는 Revit 닫음");
        }

        /// <summary>
        /// True only when the request file exists and its last write time is within
        /// NavisworksAliveSec of the local clock; any I/O error counts as off. A write time in the
        /// future gives a negative age and passes.
        /// </summary>
        private static bool IsNavisworksOn()
        {
            try
            {
                FileInfo fi = new FileInfo(SwitchBackPaths.RequestPath);
                if (!fi.Exists) return false;
                return (DateTime.Now - fi.LastWriteTime).TotalSeconds <= NavisworksAliveSec;
            }
            catch { return false; }
        }

        /// <summary>
        /// Refused while manual-off. The log line appears only on the change from inactive to
        /// active, but the ack file is rewritten whenever it is missing, so a repeated call while
        /// active restores a deleted ack.
        /// </summary>
        private static void Activate(string why)
        {
            lock (_stateLock)
            {
                if (_manualOff) return;
                if (!_active)
                {
                    _active = true;
                    RevitLog.Write("감시 켬 (" + why + ") — Navisworks 스위치백과 연결 (스위치백 버튼을 누를 때만 돎)");
                }
                // ack 파일이 없으면 다시 씀
                if (!File.Exists(SwitchBackPaths.AckPath))
                {
                    WriteAck();
                }
            }
        }

        /// <summary>
        /// The ack file is deleted before _active is checked, so even an already inactive link
        /// removes a leftover ack.
        /// </summary>
        private static void Deactivate(string why)
        {
            lock (_stateLock)
            {
                SafeDelete(SwitchBackPaths.AckPath); // 상대가 끊겼음을 표시
                if (!_active) return;
                _active = false;
                RevitLog.Write("감시 끔 (" + why + ") — Navisworks 스위치백이 다시 켜질 때까지 아무것도 돌지 않음");
            }
        }

        /// <summary>
        /// While inactive it only looks for a fresh request. While active it drops the link when
        /// the request file is gone (existence only, age is not checked), restores a missing ack,
        /// and raises the events when command or pull files are waiting; the files themselves are
        /// read later by the handlers.
        /// </summary>
        private static void OnAliveTimer(object state)
        {
            // Exchange returns the previous value: 1 means another tick is still running, so this
            // one leaves without touching the flag.
            if (System.Threading.Interlocked.Exchange(ref _timerBusy, 1) == 1) return;
            try
            {
                if (!_active)
                {
                    if (!_manualOff && IsNavisworksOn())
                    {
                        Activate("Navisworks 연결 요청");
                    }
                    return;
                }

                // 켜져 있는 동안: NW 창이 닫혔으면 끔
                if (!File.Exists(SwitchBackPaths.RequestPath))
                {
                    Deactivate("Navisworks 스위치백 창 닫힘");
                    return;
                }
                if (!File.Exists(SwitchBackPaths.AckPath))
                {
                    Activate("ack 다시 씀");
                }

                // Raising only when the file exists avoids waking the handler for nothing;
                // ExecuteCommandFile checks again anyway.
                if (_cmdEvent != null && File.Exists(SwitchBackPaths.CommandPath))
                {
                    _cmdEvent.Raise();
                }

                // 역방향 명령 폴백 (파일 감시자가 지연되면 타이머로도 처리)
                if (_pullEvent != null && File.Exists(SwitchBackPaths.PullRequestPath))
                {
                    _pullEvent.Raise();
                }
            }
            catch (Exception ex)
            {
                try { RevitLog.Write("감시 타이머 예외(무시): " + ex.Message); } catch { }
            }
            finally
            {
                // Reset in finally, so an exception cannot leave the guard stuck at 1 and silence
                // every later tick.
                System.Threading.Interlocked.Exchange(ref _timerBusy, 0);
            }
        }

        /// <summary>
        /// Expected file: a first line starting with SELECT, optionally followed by a tab, a stamp
        /// and a DIR= field, then one element id per line. Returns quietly when no file exists.
        /// </summary>
        internal static void ExecuteCommandFile(UIApplication uiApp)
        {
            try
            {
                // Checked again because a raise can arrive after an earlier run has already
                // consumed the file.
                if (!File.Exists(SwitchBackPaths.CommandPath))
                {
                    return; // 새 명령 없음
                }

                if (uiApp == null)
                {
                    RevitLog.Write("  UIApplication 없음 — 선택 불가");
                    return;
                }
                _lastUiApp = uiApp;

                RevitLog.Write("select_command.txt 감지됨");

                // Read with shared access so the writer may still hold the file open. A read
                // failure comes back as an empty string and returns without deleting, so the same
                // file is tried again on the next raise.
                string cmd = SafeReadAllText(SwitchBackPaths.CommandPath);
                if (string.IsNullOrEmpty(cmd))
                {
                    RevitLog.Write("  command 파일이 비어있음");
                    return;
                }

                // CRLF and lone CR are both turned into LF before splitting, so files written with
                // either line-ending style parse the same way.
                string[] lines = cmd.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                if (lines.Length < 1) return;

                string header = lines[0];
                // A wrong header deletes the file; otherwise every later raise would hit the same
                // file again.
                if (!header.StartsWith("SELECT"))
                {
                    RevitLog.Write("  헤더가 SELECT 아님: '" + header + "' — 명령 파일 지움");
                    SafeDelete(SwitchBackPaths.CommandPath);
                    return;
                }

                // 헤더에서 첫 탭 뒤쪽이 stamp
                string stamp = header.Contains("\t") ? header.Substring(header.IndexOf('\t') + 1) : header;
                // Example: header "SELECT\tabc DIR=1,0,0,0,0,1" gives the stamp "abc
                // DIR=1,0,0,0,0,1"; the stamp is only logged.
                RevitLog.Write("  새 명령 처리 시작 (stamp=" + stamp + ")");

                // 헤더 필드 중 "DIR=Vx,Vy,Vz,Ux,Uy,Uz" — NW 3D 뷰 카메라 방향(시선/위). 없으면 null
                _requestedDir = ParseDirection(header);

                List<ElementId> ids = new List<ElementId>();
                // Starts at the second line because the first is the header; blank lines are
                // skipped and lines that are not numbers are only logged.
                for (int i = 1; i < lines.Length; i++)
                {
                    string valueStr = lines[i].Trim();
                    if (valueStr.Length == 0) continue;
                    long val;
                    if (long.TryParse(valueStr, out val))
                    {
                        ids.Add(new ElementId(val));
                        RevitLog.Write("    ElementId 파싱: " + val);
                    }
                    else
                    {
                        RevitLog.Write("    숫자 파싱 실패: '" + valueStr + "'");
                    }
                }

                // 나중에 파일을 지우면 그사이 들어온 새 명령까지 지울 수 있으니 지금 지운다
                SafeDelete(SwitchBackPaths.CommandPath);
                RevitLog.Write("  명령 파일 삭제(처리 시작)");

                // When no line parsed, the command file is already gone, so nothing is selected
                // and nothing is retried.
                if (ids.Count > 0)
                {
                    SelectInRevit(uiApp, ids);
                }
                else
                {
                    RevitLog.Write("  유효한 ElementId 없음");
                }
            }
            catch (Exception ex)
            {
                RevitLog.Write("select 명령 처리 예외: " + ex.Message);
            }
        }

        /// <summary>
        /// Searches in a fixed order and stops at the first hit: the active document (where it
        /// selects and asks how to view), then other open non-family documents, then the loaded
        /// links of the active document. The last two only tell the user which file to open.
        /// Matching is by id alone, so the same number in another file counts as a hit.
        /// </summary>
        private static void SelectInRevit(UIApplication uiApp, List<ElementId> ids)
        {
            // 진행 창 — 찾는 동안 진행 상황을 보여준다
            _progress = new SwitchBackProgress();
            try
            {
                IntPtr owner = IntPtr.Zero;
                // A failed handle read leaves IntPtr.Zero instead of aborting the search.
                try { owner = uiApp.MainWindowHandle; } catch { }
                _progress.Show(owner);
                // Progress values rise through 5, 15, 40, 45 and 70 as the search moves from stage
                // to stage.
                _progress.Update(5, "객체를 찾는 중...");

                UIDocument uidoc = uiApp.ActiveUIDocument;
                if (uidoc == null)
                {
                    RevitLog.Write("  ActiveUIDocument가 null (열린 문서 없음)");
                    // Early returns still pass through the finally block below, which closes the
                    // progress window.
                    return;
                }
                Document doc = uidoc.Document;
                if (doc == null)
                {
                    RevitLog.Write("  Document가 null");
                    return;
                }

                RevitLog.Write("  활성 문서: " + doc.Title);
                _progress.Update(15, "현재 파일에서 찾는 중...");

                // 1) 현재 문서에서 찾기
                List<ElementId> validIds = new List<ElementId>();
                // Ids missing from the active document are dropped here; only the ones found are
                // selected and viewed.
                foreach (ElementId id in ids)
                {
                    Element el = doc.GetElement(id);
                    if (el != null)
                    {
                        validIds.Add(id);
                        RevitLog.Write("    요소 찾음(활성문서): id=" + id.Value_Compat() + " name=" + el.Name);
                    }
                }

                // One id found in the active document is enough: the other documents are then
                // never searched for the rest.
                if (validIds.Count > 0)
                {
                    _progress.Update(40, "객체를 찾았습니다. 선택하는 중...");
                    uidoc.Selection.SetElementIds(validIds);
                    RevitLog.Write("  " + validIds.Count + "개 요소 선택 완료");

                    // 볼 방식 선택 (기본: 현재 뷰로 이동 / 3D BOX: 새 3D 뷰에 섹션박스)
                    if (_progress != null) { _progress.Close(); _progress = null; }
                    // The progress window is closed before this modal dialog so the two do not
                    // overlap.
                    TaskDialog dialog = new TaskDialog("Plus 스위치백");
                    dialog.MainInstruction = "객체를 찾았습니다. 어떻게 볼까요?";
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                        "기본", "현재 열린 뷰에서 그 위치로 이동해 보여줍니다.");
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                        "3D BOX", "새 3D 뷰를 만들어, 이 객체 기준으로 섹션박스를 잘라 깔끔하게 보여줍니다.");
                    dialog.CommonButtons = TaskDialogCommonButtons.Close;
                    dialog.DefaultButton = TaskDialogResult.CommandLink1;

                    // Close keeps the selection only; any other result, including the default
                    // first link, takes the basic view path.
                    TaskDialogResult dr = dialog.Show();
                    if (dr == TaskDialogResult.CommandLink2)
                    {
                        RevitLog.Write("  → 3D BOX 선택");
                        CreateSectionBoxView(uidoc, validIds);
                    }
                    else if (dr == TaskDialogResult.Close)
                    {
                        RevitLog.Write("  → 사용자가 닫음 (선택만 유지)");
                    }
                    else
                    {
                        RevitLog.Write("  → 기본 보기 선택");
                        HandleFoundElements(uidoc, validIds);
                    }
                    return;
                }

                // 2) 활성 문서에 없으면: 다른 열린 문서 검색
                RevitLog.Write("  활성 문서에 없음 → 다른 열린 문서 검색");
                _progress.Update(45, "다른 열린 파일에서 찾는 중...");
                string foundDocTitle = null;
                // Family documents and the active document are skipped; an exception from one
                // document is logged and the loop moves on to the next.
                foreach (Document d in uiApp.Application.Documents)
                {
                    try
                    {
                        if (d == null || d.IsFamilyDocument) continue;
                        if (d.Equals(doc)) continue; // 현재 문서는 이미 확인함
                        RevitLog.Write("    검사: " + d.Title);
                        foreach (ElementId id in ids)
                        {
                            Element el = d.GetElement(id);
                            if (el != null)
                            {
                                foundDocTitle = d.Title;
                                RevitLog.Write("    ★ 요소 찾음(다른 문서 '" + d.Title + "'): id=" + id.Value_Compat() + " name=" + el.Name);
                                break;
                            }
                        }
                        // The inner break only leaves the id loop, so this second check is what
                        // stops the document loop.
                        if (foundDocTitle != null) break;
                    }
                    catch (Exception exd)
                    {
                        RevitLog.Write("    문서 검사 실패: " + exd.Message);
                    }
                }
                if (foundDocTitle != null)
                {
                    TaskDialog.Show("Plus 스위치백",
                        "선택하려는 요소는 다른 파일에 있습니다.\n\n" +
                        "  · 파일: " + foundDocTitle + "\n\n" +
                        "Revit 상단 [뷰] → [창 전환]에서 위 파일로 전환한 뒤,\n" +
                        "Navisworks에서 스위치백을 다시 실행해 주세요.");
                    return;
                }

                // 3) 링크된 파일(Linked Model) 안에 있는지 검사
                RevitLog.Write("  다른 열린 문서에도 없음 → 링크 문서 검색");
                _progress.Update(70, "링크된 파일에서 찾는 중...");
                string foundLinkTitle = null;
                try
                {
                    // Only link instances placed in the active document are examined.
                    FilteredElementCollector linkCol = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
                    foreach (Element linkEl in linkCol)
                    {
                        RevitLinkInstance link = linkEl as RevitLinkInstance;
                        try
                        {
                            Document linkDoc = link.GetLinkDocument();
                            if (linkDoc == null) continue; // 연결이 로드되지 않은 링크는 건너뜀
                            RevitLog.Write("    링크 검사: " + linkDoc.Title);
                            foreach (ElementId id in ids)
                            {
                                Element el = linkDoc.GetElement(id);
                                if (el != null)
                                {
                                    foundLinkTitle = linkDoc.Title;
                                    RevitLog.Write("    ★ 요소 찾음(링크 '" + linkDoc.Title + "'): id=" + id.Value_Compat() + " name=" + el.Name);
                                    break;
                                }
                            }
                            if (foundLinkTitle != null) break;
                        }
                        catch { }
                    }
                }
                catch (Exception ex3)
                {
                    RevitLog.Write("  링크 검색 실패: " + ex3.Message);
                }

                if (foundLinkTitle != null)
                {
                    TaskDialog.Show("Plus 스위치백",
                        "선택하려는 요소는 링크된 파일에 있습니다.\n\n" +
                        "  · 링크 파일: " + foundLinkTitle + "\n\n" +
                        "링크 파일은 현재 문서에서 직접 선택할 수 없습니다.\n" +
                        "해당 파일을 Revit에서 직접 열고 다시 시도해 주세요.");
                    return;
                }

                // 4) 어디에도 없음
                RevitLog.Write("  열린 문서·링크 어디에도 요소가 없음");
                // Reached only when no open document and no loaded link holds any of the ids.
                TaskDialog.Show("Plus 스위치백",
                    "현재 모델에는 해당 객체를 찾을 수 없습니다.\n\n" +
                    "확인할 점:\n" +
                    "  · 그 요소가 있는 원본 RVT 파일이 Revit에 열려 있는지\n" +
                    "  · Navisworks 모델이 그 RVT에서 내보낸 NWC인지");
            }
            catch (Exception ex)
            {
                RevitLog.Write("SelectInRevit 예외: " + ex.Message);
            }
            finally
            {
                try
                {
                    // Runs on every exit, including exceptions; the close is guarded itself so a
                    // failure there cannot escape.
                    if (_progress != null) { _progress.Close(); _progress = null; }
                }
                catch { }
            }
        }

        // 선택한 요소 중심으로 잘라낸 3D 뷰(섹션박스) 생성
        private static void CreateSectionBoxView(UIDocument uidoc, List<ElementId> ids)
        {
            // Steps in order: union of model bounding boxes, padded box, first 3D view type, one
            // transaction that creates the view with its name, section box and display settings,
            // then activation, reorientation, zoom and closing of older box windows. Any exception
            // ends in a dialog showing its message.
            try
            {
                Document doc = uidoc.Document;

                // 요소들 전체를 감싸는 월드 바운딩박스
                XYZ min = null, max = null;
                foreach (ElementId id in ids)
                {
                    Element e = doc.GetElement(id);
                    if (e == null) continue;
                    // Null asks for the model bounding box rather than one tied to a view;
                    // elements without one are skipped.
                    BoundingBoxXYZ bb = e.get_BoundingBox(null);
                    if (bb == null) continue;
                    if (min == null)
                    {
                        min = bb.Min;
                        max = bb.Max;
                    }
                    else
                    {
                        // Component-wise min and max grow the box to cover every element. Example:
                        // boxes (0,0,0)-(2,1,1) and (1,-1,0)-(3,0,4) give (0,-1,0)-(3,1,4).
                        min = new XYZ(Math.Min(min.X, bb.Min.X), Math.Min(min.Y, bb.Min.Y), Math.Min(min.Z, bb.Min.Z));
                        max = new XYZ(Math.Max(max.X, bb.Max.X), Math.Max(max.Y, bb.Max.Y), Math.Max(max.Z, bb.Max.Z));
                    }
                }

                if (min == null || max == null)
                {
                    RevitLog.Write("  3D BOX: 바운딩박스를 구하지 못함");
                    TaskDialog.Show("Plus 스위치백", "객체의 크기 정보를 읽지 못해 섹션박스를 만들 수 없습니다.");
                    return;
                }

                // 섹션박스는 8% 정도 여유 있게
                double dx = max.X - min.X, dy = max.Y - min.Y, dz = max.Z - min.Z;
                // The margin is 8% of the largest extent but never less than 1.0 model unit.
                // Example: extents 30, 10 and 5 give max(1, 2.4) = 2.4, while a 5-unit element
                // gives max(1, 0.4) = 1.
                double margin = Math.Max(1.0, Math.Max(dx, Math.Max(dy, dz)) * 0.08);
                XYZ mg = new XYZ(margin, margin, margin);

                BoundingBoxXYZ box = new BoundingBoxXYZ();
                box.Min = min.Subtract(mg);
                box.Max = max.Add(mg);

                // 등각(Isometric) 3D 뷰 종류 찾기
                ViewFamilyType vft = null;
                // Takes the first three-dimensional view type the collector returns; when several
                // exist, collector order decides.
                foreach (ViewFamilyType ft in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                {
                    try
                    {
                        if (ft.ViewFamily == ViewFamily.ThreeDimensional)
                        {
                            vft = ft;
                            break;
                        }
                    }
                    catch { }
                }

                if (vft == null)
                {
                    RevitLog.Write("  3D BOX: 3D 뷰 종류를 찾지 못함");
                    TaskDialog.Show("Plus 스위치백", "3D 뷰를 만들 수 있는 뷰 종류가 없습니다.");
                    return;
                }

                View3D view3d = null;
                using (Transaction tx = new Transaction(doc, "Plus 스위치백 - 3D BOX"))
                {
                    tx.Start();
                    view3d = View3D.CreateIsometric(doc, vft.Id);

                    // 이름 — 설정이 실패하면(중복 등) 뒤에 임의 4자를 붙여 다시 시도
                    string viewName = BoxViewPrefix + DateTime.Now.ToString("MMdd-HHmmss");
                    try
                    {
                        // Names carry month, day and time to the second, so two boxes made in the
                        // same second clash and the fallback adds four hex characters from a new
                        // Guid. If that fails too, the view keeps its default name.
                        // CloseOldBoxViews then will not match it, since it looks for the prefix.
                        view3d.Name = viewName;
                    }
                    catch
                    {
                        try { view3d.Name = viewName + "-" + Guid.NewGuid().ToString("N").Substring(0, 4); }
                        catch { }
                    }

                    // 섹션박스 켜고 박스 지정 — 박스 밖은 잘림
                    view3d.IsSectionBoxActive = true;
                    view3d.SetSectionBox(box);

                    // 보기 편하게: 디테일 수준 Fine(상세 다 보이게), 비주얼 스타일 Shaded(음영)
                    try
                    {
                        // Each display setting is tried on its own, so one failure is logged and
                        // the rest still apply inside the same transaction.
                        view3d.DetailLevel = ViewDetailLevel.Fine;
                        RevitLog.Write("  디테일 수준 → Fine");
                    }
                    catch (Exception ex2) { RevitLog.Write("  디테일 수준 설정 실패(무시): " + ex2.Message); }

                    try
                    {
                        view3d.DisplayStyle = DisplayStyle.Shading;
                        RevitLog.Write("  비주얼 스타일 → Shaded");
                    }
                    catch (Exception ex2) { RevitLog.Write("  비주얼 스타일 설정 실패(무시): " + ex2.Message); }

                    // 스코프 박스 윤곽선은 숨김
                    try
                    {
                        // The category may be missing; CanCategoryBeHidden is checked so a
                        // category that cannot be hidden in this view does not throw.
                        Category scopeCat = Category.GetCategory(doc, BuiltInCategory.OST_VolumeOfInterest);
                        if (scopeCat != null && view3d.CanCategoryBeHidden(scopeCat.Id))
                        {
                            view3d.SetCategoryHidden(scopeCat.Id, true);
                            RevitLog.Write("  스코프 박스 숨김 처리");
                        }
                    }
                    catch (Exception ex2) { RevitLog.Write("  스코프 박스 숨김 실패(무시): " + ex2.Message); }

                    tx.Commit();
                }

                if (view3d == null)
                {
                    RevitLog.Write("  3D BOX: 뷰 생성 실패");
                    return;
                }

                // The active view is changed only after the transaction has committed, since Revit
                // does not allow switching the active view while a transaction is open.
                uidoc.ActiveView = view3d;
                // 뷰 전환 뒤 선택이 풀릴 수 있어 다시 걸어둔다
                uidoc.Selection.SetElementIds(ids);
                RevitLog.Write("  3D BOX 뷰 생성/이동 완료: '" + view3d.Name + "'");

                // NW와 같은 방위로 회전 (시선/위 벡터)
                ApplyViewDirection(uidoc, _requestedDir);

                // 줌 전에 활성 뷰를 갱신한다
                try { uidoc.RefreshActiveView(); } catch { }

                // 섹션박스 범위대로 확대
                bool zoomed = false;
                // Zooms to the padded box corners, so the whole cropped region fills the window;
                // only the UIView belonging to the new view is used.
                try
                {
                    foreach (UIView u in uidoc.GetOpenUIViews())
                    {
                        if (u.ViewId == view3d.Id)
                        {
                            u.ZoomAndCenterRectangle(box.Min, box.Max);
                            zoomed = true;
                            RevitLog.Write("  섹션박스 영역으로 확대 완료");
                            break;
                        }
                    }
                }
                catch (Exception ex2) { RevitLog.Write("  섹션박스 확대 실패: " + ex2.Message); }

                // Falls back when the new view's window was not among the open views or the zoom
                // threw.
                if (!zoomed)
                {
                    RevitLog.Write("  UIView 미확보 → 요소 기준 줌으로 폴백");
                    ZoomToElements(uidoc, ids);
                }

                // 예전에 만든 3D BOX 뷰 창은 닫는다 (뷰는 프로젝트 탐색기에 남아 다시 열 수 있음)
                CloseOldBoxViews(uidoc, view3d.Id);

                // 줌 과정에서 선택이 풀리는 경우 대비
                uidoc.Selection.SetElementIds(ids);
            }
            catch (Exception ex)
            {
                RevitLog.Write("CreateSectionBoxView 예외: " + ex.Message);
                TaskDialog.Show("Plus 스위치백", "3D BOX 생성 실패:\n" + ex.Message);
            }
        }

        // 이 플러그인이 만든 이전 3D BOX 뷰 창을 닫는다 (새 뷰의 창과 뷰 자체는 유지)
        private static void CloseOldBoxViews(UIDocument uidoc, ElementId keepId)
        {
            int closed = 0;
            try
            {
                Document doc = uidoc.Document;
                // The open views are copied into a new list before any is closed, so closing a
                // window does not disturb the sequence being walked.
                foreach (UIView u in new List<UIView>(uidoc.GetOpenUIViews()))
                {
                    try
                    {
                        if (u.ViewId == keepId) continue;
                        View v = doc.GetElement(u.ViewId) as View;
                        // Views whose name lacks the prefix, including renamed ones, are left
                        // open.
                        if (v == null || v.Name == null || !v.Name.StartsWith(BoxViewPrefix)) continue;
                        u.Close();
                        closed++;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                RevitLog.Write("  예전 3D BOX 뷰 창 닫기 실패(무시): " + ex.Message);
            }
            if (closed > 0) RevitLog.Write("  예전 3D BOX 뷰 창 " + closed + "개 닫음 (뷰는 프로젝트 탐색기에 남음)");
        }

        // 현재 문서에서 찾은 경우, 보이는지 확인 후 처리
        private static void HandleFoundElements(UIDocument uidoc, List<ElementId> ids)
        {
            // If any id is visible in the active view, the view is reoriented and zoomed without
            // asking. Otherwise the user chooses, and ShowElements does the view switching.
            try
            {
                Document doc = uidoc.Document;

                // Called from SelectInRevit after the progress window was already closed, so
                // _progress is null there and these updates are skipped.
                if (_progress != null) _progress.Update(75, "현재 뷰에 보이는지 확인 중...");

                // 현재 활성 뷰에 보이는지 확인
                bool visible = IsVisibleInActiveView(doc, ids);
                if (visible)
                {
                    RevitLog.Write("  현재 뷰에 보임 → 방위 맞춤 + 확대");
                    if (_progress != null) _progress.Update(88, "화면 각도를 맞추는 중...");
                    ApplyViewDirection(uidoc, _requestedDir);
                    if (_progress != null) _progress.Update(95, "화면을 확대하는 중...");
                    ZoomToElements(uidoc, ids);
                    if (_progress != null) _progress.Update(100, "완료");
                    return;
                }

                // 현재 뷰에 안 보임 → 사용자에게 물어보기
                RevitLog.Write("  현재 뷰에 안 보임 → 사용자 선택 요청");
                if (_progress != null) { _progress.Close(); _progress = null; }

                TaskDialog td = new TaskDialog("Plus 스위치백");
                td.MainInstruction = "선택한 객체가 현재 뷰에 보이지 않습니다.";
                td.MainContent = "어떻게 할까요?";
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                    "자동으로 찾기",
                    "Revit이 이 객체가 보이는 뷰를 찾아 이동합니다.");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                    "직접 뷰 열기",
                    "이 창을 닫습니다. 원하는 3D/평면 뷰를 직접 연 뒤 Navisworks에서 스위치백을 다시 누르세요.");
                td.CommonButtons = TaskDialogCommonButtons.Close;
                td.DefaultButton = TaskDialogResult.CommandLink1;

                TaskDialogResult res = td.Show();
                if (res == TaskDialogResult.CommandLink1)
                {
                    RevitLog.Write("  → 자동으로 찾기 선택");
                    try
                    {
                        // ShowElements may change the active view, so direction and zoom are
                        // applied after it and act on whichever view is then active.
                        uidoc.ShowElements(ids);
                        uidoc.Selection.SetElementIds(ids);
                        ApplyViewDirection(uidoc, _requestedDir);
                        ZoomToElements(uidoc, ids);
                        RevitLog.Write("  자동 찾기 + 방위 맞춤 완료");
                    }
                    catch (Exception ex2)
                    {
                        RevitLog.Write("  자동 찾기 실패: " + ex2.Message);
                        TaskDialog.Show("Plus 스위치백",
                            "이 객체가 보이는 뷰를 자동으로 찾지 못했습니다.\n\n" +
                            "원하는 뷰(3D 또는 평면)를 직접 연 뒤\nNavisworks에서 스위치백을 다시 눌러주세요.");
                    }
                }
                else if (res == TaskDialogResult.CommandLink2)
                {
                    RevitLog.Write("  → 직접 뷰 열기 선택 (창 닫음, 객체는 선택 상태 유지)");
                }
                else
                {
                    RevitLog.Write("  → 사용자가 닫음 (객체는 선택 상태 유지)");
                }
            }
            catch (Exception ex)
            {
                RevitLog.Write("HandleFoundElements 예외: " + ex.Message);
            }
        }

        // 헤더의 "DIR=Vx,Vy,Vz,Ux,Uy,Uz" 파싱 — (시선 3개 + 위 3개) 또는 DIR= 없으면 null
        private static double[] ParseDirection(string header)
        {
            // Finds DIR= anywhere in the header, ignoring case, then needs six comma-separated
            // numbers in invariant culture; extra parts are ignored and any bad number returns
            // null. Example: "SELECT\tx DIR=0,1,0,0,0,1" gives {0,1,0,0,0,1}. Text after the sixth
            // number must start with a comma, since that part is parsed whole.
            try
            {
                if (string.IsNullOrEmpty(header)) return null;
                int di = header.IndexOf("DIR=", StringComparison.OrdinalIgnoreCase);
                if (di < 0) return null;
                string tail = header.Substring(di + 4).Trim();
                string[] parts = tail.Split(',');
                if (parts.Length < 6) return null;
                double[] d = new double[6];
                for (int i = 0; i < 6; i++)
                {
                    if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d[i]))
                        return null;
                }
                RevitLog.Write(string.Format(CultureInfo.InvariantCulture,
                    "  NW 카메라 방향 수신: 시선({0:F3},{1:F3},{2:F3}) 위({3:F3},{4:F3},{5:F3})",
                    d[0], d[1], d[2], d[3], d[4], d[5]));
                return d;
            }
            catch { return null; }
        }

        // NW 3D 뷰 방위에 맞춰 Revit 3D 뷰 회전. dir = null이면(방향 정보 없음) 아무 것도 안 한다
        // EYE는 Revit이 이미 갖고 있던 값을 그대로 보존하고, 바꾸는 건 시선/위 방향뿐이다
        private static void ApplyViewDirection(UIDocument uidoc, double[] dir)
        {
            // Acts only on the active view and only when it is a 3D view; plan views, sheets and
            // the like are left unchanged.
            if (dir == null) { RevitLog.Write("  방위 정보 없음 — 회전 생략 (NW에서 방향을 못 읽었을 수 있음)"); return; }
            try
            {
                RevitLog.Write(string.Format(CultureInfo.InvariantCulture,
                    "  방위 적용 시작: 목표 시선({0:F3},{1:F3},{2:F3}) 위({3:F3},{4:F3},{5:F3})",
                    dir[0], dir[1], dir[2], dir[3], dir[4], dir[5]));

                View view = uidoc.Document.ActiveView;
                if (view == null) { RevitLog.Write("  ActiveView가 null"); return; }
                View3D v3d = view as View3D;
                if (v3d == null)
                {
                    RevitLog.Write(string.Format("  3D 뷰가 아님 (뷰='{0}', 종류={1}) — 방위 적용 생략", view.Name, view.ViewType));
                    return;
                }
                RevitLog.Write(string.Format("  대상 3D 뷰: '{0}' (잠김={1}, 원근={2})", v3d.Name, v3d.IsLocked, v3d.IsPerspective));

                XYZ forward = new XYZ(dir[0], dir[1], dir[2]);
                XYZ up = new XYZ(dir[3], dir[4], dir[5]);
                // A zero vector cannot be normalized, so such input stops here.
                if (forward.IsZeroLength() || up.IsZeroLength())
                {
                    RevitLog.Write("  방향 벡터가 0 — 생략");
                    return;
                }
                forward = forward.Normalize();
                up = up.Normalize();

                // Z축 기준으로 방위를 보정(제자리 회전, EYE 불변). 수동 지정(north_offset.txt)이 있으면 그걸 우선.
                double nrad = GetNorthCorrectionRadians(uidoc.Document);
                // Corrections within 1e-9 rad are treated as none. Both vectors get the same Z
                // rotation, so the angle between them is kept.
                if (Math.Abs(nrad) > 1e-9)
                {
                    forward = RotateAboutZ(forward, nrad);
                    up = RotateAboutZ(up, nrad);
                    RevitLog.Write(string.Format(CultureInfo.InvariantCulture,
                        "  방위 보정 적용: {0:F2}° → 시선({1:F3},{2:F3},{3:F3})", nrad * 180.0 / Math.PI, forward.X, forward.Y, forward.Z));
                }
                else
                {
                    RevitLog.Write("  방위 보정 없음(0°) — NW 방향 그대로 사용");
                }

                // up에서 forward 쪽 성분을 제거 → forward에 직교하는 기준 위 벡터
                XYZ proj = forward.Multiply(up.DotProduct(forward));
                // Subtracting the projection leaves the part of up that is perpendicular to
                // forward. Example: forward (1,0,0) and up (0.6,0,0.8) give proj (0.6,0,0) and
                // baseUp (0,0,0.8), which normalizes to (0,0,1).
                XYZ baseUp = up.Subtract(proj);
                // World Y is used when forward is within about 26° of vertical (|Z| > 0.9),
                // otherwise world Z, and it is made perpendicular in the same way.
                if (baseUp.IsZeroLength())
                {
                    // NW의 위 벡터가 시선 방향과 평행(위에서 내려다보는 등) — 보조축으로 대체
                    baseUp = (Math.Abs(forward.Z) > 0.9) ? new XYZ(0, 1, 0) : new XYZ(0, 0, 1);
                    proj = forward.Multiply(baseUp.DotProduct(forward));
                    baseUp = baseUp.Subtract(proj);
                }
                baseUp = baseUp.Normalize();

                ViewOrientation3D cur = v3d.GetOrientation();
                // The eye position is taken from the current orientation; it falls back to the
                // origin only when none is returned.
                XYZ eye = (cur != null) ? cur.EyePosition : XYZ.Zero;

                if (cur != null)
                {
                    XYZ curF = cur.ForwardDirection;
                    // Distance between unit vectors: 0 for the same direction, 2 for opposite
                    // ones; below 0.01 the view will not visibly turn.
                    double d = curF.Subtract(forward).GetLength();
                    RevitLog.Write(string.Format(CultureInfo.InvariantCulture,
                        "  적용 전 Revit 시선({0:F3},{1:F3},{2:F3}) / 목표와 차이={3:F4}",
                        curF.X, curF.Y, curF.Z, d) + (d < 0.01 ? "  → 이미 같은 각도라 화면 변화 없음" : "  → 각도가 바뀝니다"));
                }

                // The constructor takes eye, up and forward in that order, and up must be
                // perpendicular to forward, which the steps above ensure.
                ViewOrientation3D ori = new ViewOrientation3D(eye, baseUp, forward);
                try
                {
                    using (Transaction tx = new Transaction(uidoc.Document, "Plus 스위치백 - 뷰 방위"))
                    {
                        tx.Start();
                        v3d.SetOrientation(ori);
                        // The commit status is only logged; the read-back below is what reports
                        // whether the new orientation held.
                        TransactionStatus ts = tx.Commit();
                        RevitLog.Write("  SetOrientation 트랜잭션 결과: " + ts);
                    }
                }
                catch (Exception exOri)
                {
                    RevitLog.Write("  SetOrientation 실패: " + exOri.Message);
                    return;
                }

                // 실제 적용됐는지 검증
                try
                {
                    ViewOrientation3D oriNow = v3d.GetOrientation();
                    if (oriNow != null)
                    {
                        XYZ curF = oriNow.ForwardDirection;
                        double d = curF.Subtract(forward).GetLength();
                        RevitLog.Write(string.Format(CultureInfo.InvariantCulture,
                            "  방위 적용 결과: 목표({0:F3},{1:F3},{2:F3}) ",
                            forward.X, forward.Y, forward.Z) +
                            string.Format(CultureInfo.InvariantCulture,
                            "실제({0:F3},{1:F3},{2:F3}) 차이={3:F4}", curF.X, curF.Y, curF.Z, d));
                        // A gap over 0.05 between the target and the read-back direction is only
                        // logged; nothing is retried.
                        if (d > 0.05) RevitLog.Write("  ※ 방위가 반영되지 않음 — 뷰 잠금이거나 뷰 종류 제약일 수 있음");
                    }
                }
                catch { }

                RevitLog.Write("  NW와 같은 방위로 3D 뷰 회전 시도 완료");
            }
            catch (Exception ex)
            {
                RevitLog.Write("  방위 적용 실패(무시): " + ex.Message);
            }
        }

        // 북쪽 방위 보정(라디안, 제자리 Z축 회전). 우선순위: north_offset.txt → 기본 180° + 진북 각도(ProjectLocation)
        private static double GetNorthCorrectionRadians(Document doc)
        {
            // Order: a number in north_offset.txt (degrees, invariant culture) wins outright;
            // otherwise 180 plus the project position angle at the origin, in degrees. Example: an
            // angle of 0.5236 rad gives 180 + 30.00 = 210°, returned as about 3.665 rad.
            const double defaultDeg = 180.0;

            // 1) 사용자 지정값 (통신 폴더의 north_offset.txt)
            try
            {
                string f = Path.Combine(SwitchBackPaths.Dir, "north_offset.txt");
                double v;
                // The file must hold one number. An unreadable or non-numeric file falls through
                // silently to the computed value, and a file containing 0 turns the correction off
                // entirely.
                if (File.Exists(f) && double.TryParse(File.ReadAllText(f).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    RevitLog.Write(string.Format(CultureInfo.InvariantCulture, "  방위 보정: 수동 지정 {0:F2}° 사용 (north_offset.txt)", v));
                    return v * Math.PI / 180.0;
                }
            }
            catch { }

            double correctionDeg = defaultDeg;

            // 2) 진북 각도(ProjectLocation) + 기본 180° 보정
            try
            {
                ProjectLocation pl = doc.ActiveProjectLocation;
                if (pl != null)
                {
                    ProjectPosition pp = pl.GetProjectPosition(XYZ.Zero);
                    // An angle within 1e-9 of zero keeps the plain 180.
                    if (pp != null && Math.Abs(pp.Angle) > 1e-9)
                    {
                        double trueNorthDeg = pp.Angle * 180.0 / Math.PI;
                        correctionDeg = defaultDeg + trueNorthDeg;
                        RevitLog.Write(string.Format(CultureInfo.InvariantCulture,
                            "  방위 보정: 기본 {0:F0}° + 진북 {1:F2}° = {2:F2}°", defaultDeg, trueNorthDeg, correctionDeg));
                    }
                    else
                    {
                        RevitLog.Write(string.Format(CultureInfo.InvariantCulture, "  방위 보정: 기본 {0:F0}° (진북 각도 0°)", defaultDeg));
                    }
                }
                else
                {
                    RevitLog.Write(string.Format(CultureInfo.InvariantCulture, "  방위 보정: 기본 {0:F0}° (프로젝트 위치 정보 없음)", defaultDeg));
                }
            }
            catch (Exception ex)
            {
                RevitLog.Write(string.Format(CultureInfo.InvariantCulture, "  진북 각도 읽기 실패({0}) — 기본 {1:F0}°만 적용", ex.Message, defaultDeg));
            }
            // When reading the location throws, correctionDeg is still 180, so the default
            // applies.
            return correctionDeg * Math.PI / 180.0;
        }

        // 방향 벡터를 월드 Z축 기준으로 rad 라디안 회전 (제자리 회전 — 뷰 시선 점(EYE) 이동 없음)
        private static XYZ RotateAboutZ(XYZ v, double rad)
        {
            // Plane rotation in XY, counterclockwise seen from +Z for positive rad, with Z copied.
            // Example: (1,0,0) turned by π/2 gives about (0,1,0); turned by π it gives (-1,0,0).
            double c = Math.Cos(rad), s = Math.Sin(rad);
            return new XYZ(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
        }

        // 선택 요소들이 화면 안에 들어오도록 뷰를 배율/중심 조정
        private static void ZoomToElements(UIDocument uidoc, List<ElementId> ids)
        {
            // Prefers each element's bounding box in the active view, falling back to its model
            // box. The union is padded by 2 units per axis and zoomed in the active view's window.
            // Without a box or a matching window, ShowElements is used; the selection is set again
            // on every path.
            try
            {
                Document doc = uidoc.Document;
                View view = doc.ActiveView;

                // 요소들의 전체 바운딩박스 계산
                XYZ min = null, max = null;
                foreach (ElementId id in ids)
                {
                    Element e = doc.GetElement(id);
                    if (e == null) continue;
                    BoundingBoxXYZ bb = e.get_BoundingBox(view);
                    if (bb == null) bb = e.get_BoundingBox(null);
                    if (bb == null) continue;
                    if (min == null)
                    {
                        min = bb.Min;
                        max = bb.Max;
                    }
                    else
                    {
                        min = new XYZ(Math.Min(min.X, bb.Min.X), Math.Min(min.Y, bb.Min.Y), Math.Min(min.Z, bb.Min.Z));
                        max = new XYZ(Math.Max(max.X, bb.Max.X), Math.Max(max.Y, bb.Max.Y), Math.Max(max.Z, bb.Max.Z));
                    }
                }

                if (min != null && max != null)
                {
                    // 여유 공간 (2 단위 — 3D 뷰에서도 너무 과도하지 않게)
                    XYZ margin = new XYZ(2, 2, 2);
                    // Example: box (10,5,0)-(12,8,3) becomes (8,3,-2)-(14,10,5). The pad is a
                    // fixed 2 units, unlike the 8% margin of the section box.
                    XYZ zoomMin = min.Subtract(margin);
                    XYZ zoomMax = max.Add(margin);

                    // 열려 있는 UIView 중 활성 뷰의 것을 찾아서 줌
                    foreach (UIView uiView in uidoc.GetOpenUIViews())
                    {
                        // Matched by view id; when the active view's window is not in the open
                        // list, the loop falls through to ShowElements.
                        if (uiView.ViewId == view.Id)
                        {
                            uiView.ZoomAndCenterRectangle(zoomMin, zoomMax);
                            uidoc.Selection.SetElementIds(ids);
                            RevitLog.Write("  직접 줌(ZoomAndCenterRectangle) 완료");
                            return;
                        }
                    }

                    // 못 찾으면 ShowElements로 폴백
                    RevitLog.Write("  열린 UIView 없음 → ShowElements로 폴백");
                }
                else
                {
                    RevitLog.Write("  바운딩박스 없음 → ShowElements로 폴백");
                }

                // 폴백: 기본 ShowElements (3D에서 작게 보일 수 있음)
                uidoc.ShowElements(ids);
                uidoc.Selection.SetElementIds(ids);
                RevitLog.Write("  ShowElements(폴백) 완료");
            }
            catch (Exception exZoom)
            {
                RevitLog.Write("  줌 실패: " + exZoom.Message);
                // 최소한 ShowElements는 시도
                try
                {
                    // The last attempt after an error; if it throws as well, the exception is
                    // swallowed and nothing more is done.
                    uidoc.ShowElements(ids);
                    uidoc.Selection.SetElementIds(ids);
                }
                catch { }
            }
        }

        // 주어진 요소가 현재 활성 뷰에 보이는지 확인
        private static bool IsVisibleInActiveView(Document doc, List<ElementId> ids)
        {
            // A collector scoped to the active view returns the non-type elements visible there.
            // Returns true as soon as one id is in that set, and false when there is no active
            // view or anything throws, which leads the caller to ask the user.
            try
            {
                View av = doc.ActiveView;
                if (av == null) return false;

                ICollection<ElementId> visible = new FilteredElementCollector(doc, av.Id).WhereElementIsNotElementType().ToElementIds();
                foreach (ElementId id in ids)
                {
                    if (visible.Contains(id)) return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                RevitLog.Write("  가시성 확인 실패: " + ex.Message);
                return false;
            }
        }

        // ───────── 역방향(Revit→NW) 파일 통신 ─────────

        // FileSystemWatcher로 역방향 명령/연결 요청 파일을 이벤트 기반 감지한다.
        // 이벤트는 백그라운드 스레드에서 오므로 파일 읽기/Raise만 수행하고,
        // 실제 Revit API 호출은 ExternalEvent 핸들러(메인 스레드) 쪽에서 한다.
        private static void StartPullWatcher()
        {
            // EnsureDir runs before the early return, so the folder exists even when a watcher is
            // already running.
            try
            {
                SwitchBackPaths.EnsureDir();
                if (_pullWatcher != null) return;

                // Watches only .txt files for name, write and creation-time changes. Created,
                // changed and deleted events all go to OnPullFileEvent, and renames go through
                // OnPullFileRenamed.
                _pullWatcher = new FileSystemWatcher(SwitchBackPaths.Dir, "*.txt");
                _pullWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                _pullWatcher.Created += OnPullFileEvent;
                _pullWatcher.Changed += OnPullFileEvent;
                _pullWatcher.Deleted += OnPullFileEvent;
                _pullWatcher.Renamed += OnPullFileRenamed;
                // On a watcher error the old instance is disabled and disposed, and the field is
                // nulled first because StartPullWatcher returns early while it is set.
                _pullWatcher.Error += (s, e) =>
                {
                    try
                    {
                        RevitLog.Write("파일 감시자 오류 — 다시 만듦");
                        FileSystemWatcher old = _pullWatcher;
                        _pullWatcher = null;
                        try { old.EnableRaisingEvents = false; old.Dispose(); } catch { }
                        StartPullWatcher();
                        // 재생성까지 실패해 감시자가 없으면 끊김 방지로 폴링 타이머를 섬
                        if (_pullWatcher == null && _aliveTimer == null)
                            _aliveTimer = new System.Threading.Timer(OnAliveTimer, null, 3000, 3000);
                    }
                    catch { }
                };
                // Events are switched on only after every handler is attached, so no change is
                // reported to a half-wired watcher.
                _pullWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                RevitLog.Write("파일 감시자 생성 실패: " + ex.Message);
                _pullWatcher = null;
            }
        }

        // 이름 바뀐(rename) 파일을 Deleted/Created로 흘려보냄
        // (이전 이름의 .txt 삭제 + 새 이름의 .txt 생성 처리)
        private static void OnPullFileRenamed(object sender, RenamedEventArgs e)
        {
            // A rename is split so that moving a file onto a watched name, such as a .tmp file
            // renamed to select_command.txt, counts as that file being created, and renaming one
            // away counts as its deletion. A rename that only changes letter case yields only the
            // Created event.
            try
            {
                string dir = SwitchBackPaths.Dir;
                string oldName = e.OldName ?? "";
                string newName = e.Name ?? "";
                if (oldName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                    && !oldName.Equals(newName, StringComparison.OrdinalIgnoreCase))
                {
                    OnPullFileEvent(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, dir, oldName));
                }
                if (newName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                {
                    OnPullFileEvent(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, dir, newName));
                }
            }
            catch { }
        }

        // 백그라운드 스레드에서 호출됨. Revit API 호출 금지 — 파일 읽기와 Raise만.
        private static void OnPullFileEvent(object sender, FileSystemEventArgs e)
        {
            // Dispatches by file name, ignoring case. For connect_request.txt, deletion drops the
            // link, and creation or change relinks if the file is fresh; a select command relinks
            // if needed and raises the command event; a pull request raises the pull event.
            // Deletions of other files are ignored. Repeated change events for one write cause
            // repeated raises, which ExecuteCommandFile and ExecutePull absorb by returning when
            // their file is already gone.
            try
            {
                string name = e.Name ?? "";
                bool deleted = (e.ChangeType == WatcherChangeTypes.Deleted);

                if (name.Equals("connect_request.txt", StringComparison.OrdinalIgnoreCase))
                {
                    if (deleted)
                    {
                        Deactivate("Navisworks 스위치백 창 닫힘");
                    }
                    else if (IsNavisworksOn())
                    {
                        Activate("Navisworks 연결 요청");
                    }
                }
                else if (!deleted)
                {
                    if (name.Equals("select_command.txt", StringComparison.OrdinalIgnoreCase))
                    {
                        // A command arriving while inactive tries to activate first; if manual-off
                        // refuses, nothing is raised and the file stays on disk.
                        if (!_active) Activate("Navisworks 명령");
                        if (_active && _cmdEvent != null) _cmdEvent.Raise();
                    }
                    else if (name.Equals("pull_request.txt", StringComparison.OrdinalIgnoreCase))
                    {
                        RevitLog.Write("[역방향] 파일 감시로 요청 감지 — 처리 요청");
                        // Raised whether or not the link is active.
                        if (_pullEvent != null) _pullEvent.Raise();
                    }
                }
            }
            catch (Exception ex)
            {
                try { RevitLog.Write("[역방향] 감시 처리 실패: " + ex.Message); } catch { }
            }
        }

        // pull_request.txt 처리 — Revit 선택 요소들을 pull_result.txt에 쓴다 (메인 스레드)
        // 결과 파일은 첫 줄 "RESULT<Tab>저장시각<Tab>문서제목", 이후 줄마다 ElementId.
        internal static void ExecutePull(UIApplication app)
        {
            try
            {
                if (!File.Exists(SwitchBackPaths.PullRequestPath)) return;   // 요청 없음
                _lastUiApp = app;

                HandlePullRequest(app);
            }
            catch (Exception ex)
            {
                RevitLog.Write("ExecutePull 예외: " + ex.Message);
            }
        }

        private static void HandlePullRequest(UIApplication uiApp)
        {
            try
            {
                SafeDelete(SwitchBackPaths.PullRequestPath);   // 즉시 지움 — 처리 중 들어온 다음 요청을 지우지 않게

                // With no active document a result is still written, with an empty title and no
                // ids, so every request gets an answer.
                UIDocument uidoc = (uiApp != null) ? uiApp.ActiveUIDocument : null;
                StringBuilder sb = new StringBuilder();
                string title = "";
                int count = 0;
                if (uidoc != null && uidoc.Document != null)
                {
                    title = uidoc.Document.Title ?? "";
                    ICollection<ElementId> sel = uidoc.Selection.GetElementIds();
                    if (sel != null)
                    {
                        foreach (ElementId id in sel)
                        {
                            try
                            {
                                sb.AppendLine(id.Value_Compat().ToString());
                                count++;
                                // At most 200 ids are written, and the logged count is that capped
                                // number.
                                if (count >= 200) break;   // 파일이 지나치게 커지는 것 방지
                            }
                            catch { }
                        }
                    }
                }

                StringBuilder outSb = new StringBuilder();
                // The millisecond timestamp makes each result's content differ from the last, even
                // when the selection is unchanged.
                outSb.Append("RESULT\t").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append('\t')
                     .Append(title).AppendLine();
                outSb.Append(sb.ToString());
                // FileMode.Create in WriteAllTextShared replaces any earlier result entirely.
                WriteAllTextShared(SwitchBackPaths.PullResultPath, outSb.ToString());
                RevitLog.Write("[역방향] 선택 " + count + "개 전달 (문서='" + title + "')");
            }
            catch (Exception ex)
            {
                RevitLog.Write("HandlePullRequest 예외: " + ex.Message);
            }
        }

        private static void WriteAck()
        {
            try
            {
                SwitchBackPaths.EnsureDir();
                // Holds a local time and the version after a tab; the file's presence marks the
                // link as up, and Deactivate removes it.
                string content = "Revit 연결됨 " + DateTime.Now.ToString("HH:mm:ss")
                    + "\tVER=" + AddinVersion;
                WriteAllTextShared(SwitchBackPaths.AckPath, content);
            }
            catch { }
        }

        // 다른 프로그램(Navisworks)이 파일을 열고 있어도 쓸 수 있게 공유 쓰기
        private static void WriteAllTextShared(string path, string text)
        {
            // Create truncates an existing file, and ReadWrite sharing lets other processes keep
            // it open during the write. StreamWriter writes UTF-8 without a byte order mark by
            // default.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            using (StreamWriter sw = new StreamWriter(fs))
            {
                sw.Write(text);
            }
        }

        // 다른 프로그램이 동시에 쓰는 파일을 공유 권한으로 읽는다
        private static string SafeReadAllText(string path)
        {
            try
            {
                // StreamReader honours a byte order mark and otherwise reads UTF-8; any failure,
                // including a missing file, yields an empty string.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs))
                {
                    return sr.ReadToEnd();
                }
            }
            catch { return ""; }
        }

        private static void SafeDelete(string path)
        {
            // Errors such as a locked file are swallowed, so a file that cannot be deleted stays
            // on disk and may be picked up again later.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
