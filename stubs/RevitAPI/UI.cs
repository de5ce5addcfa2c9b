/*
 * Stand-in for Revit's UI API (Autodesk.Revit.UI), not Revit. It holds only the members that the
 * add-in calls; members marked "host side" are not Revit's and are used by the stand-in host alone.
 * Raised external events wait in a queue until the host runs them on its main thread, and task
 * dialogs are printed on the console and answered from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIControlledApplication
    {
        public UIControlledApplication() { }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent
    {
        private static readonly Queue<ExternalEvent> Raised = new Queue<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _pending;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }

        // Only queues; a raise while the event is still waiting adds nothing.
        public void Raise()
        {
            lock (Raised)
            {
                if (_pending) return;
                _pending = true;
                Raised.Enqueue(this);
            }
        }

        // Host side: runs the waiting handlers on the calling (main) thread; returns how many ran.
        internal static int RunRaised(UIApplication app)
        {
            int ran = 0;
            while (true)
            {
                ExternalEvent next;
                lock (Raised)
                {
                    if (Raised.Count == 0) return ran;
                    next = Raised.Dequeue();
                    next._pending = false;
                }
                next._handler.Execute(app);
                ran++;
            }
        }
    }

    public class UIApplication
    {
        internal UIApplication(Autodesk.Revit.ApplicationServices.Application application, UIDocument active)
        {
            Application = application;
            ActiveUIDocument = active;
        }

        public UIDocument ActiveUIDocument { get; private set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; private set; }
        // The stand-in has no main window.
        public IntPtr MainWindowHandle { get { return IntPtr.Zero; } }
    }

    public class UIDocument
    {
        private readonly List<UIView> _open = new List<UIView>();

        internal UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection(document);
            _open.Add(new UIView(this, document.ActiveView.Id));
        }

        public Document Document { get; private set; }
        public Selection Selection { get; private set; }

        // Making a view active opens a window for it.
        public View ActiveView
        {
            get { return Document.ActiveView; }
            set
            {
                Document.ActiveView = value;
                if (!_open.Any(u => u.ViewId == value.Id)) _open.Add(new UIView(this, value.Id));
                Screen.Show("active view: '" + value.Name + "'");
            }
        }

        public void RefreshActiveView() { }

        public IList<UIView> GetOpenUIViews() { return new List<UIView>(_open); }

        // Makes a view that shows all the elements active: the active view when it does, else the
        // first such view of the document.
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            View view = new[] { Document.ActiveView }.Concat(Document.Elements.OfType<View>())
                .FirstOrDefault(v => elementIds.All(v.Shows));
            if (view == null) throw new InvalidOperationException("No view shows the elements.");
            if (view != Document.ActiveView) ActiveView = view;
            Screen.Show("show elements " + string.Join(", ", elementIds) + " in '" + view.Name + "'");
        }

        internal void Closed(UIView view) { _open.Remove(view); }
    }

    public class Selection
    {
        private readonly Document _document;
        private List<ElementId> _ids = new List<ElementId>();

        internal Selection(Document document) { _document = document; }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _ids = new List<ElementId>(elementIds);
            Screen.Show("selection in '" + _document.Title + "': " + string.Join(", ", _ids));
        }

        public ICollection<ElementId> GetElementIds() { return new List<ElementId>(_ids); }
    }

    public class UIView
    {
        private readonly UIDocument _owner;
        private IList<XYZ> _zoomCorners;

        internal UIView(UIDocument owner, ElementId viewId)
        {
            _owner = owner;
            ViewId = viewId;
        }

        public ElementId ViewId { get; private set; }

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            _zoomCorners = new List<XYZ> { viewCorner1, viewCorner2 };
            Screen.Show("zoom '" + Name + "': " + viewCorner1 + " - " + viewCorner2);
        }

        public IList<XYZ> GetZoomCorners() { return _zoomCorners; }

        public void Close()
        {
            _owner.Closed(this);
            Screen.Show("window closed: '" + Name + "'");
        }

        private string Name { get { return _owner.Document.GetElement(ViewId).Name; } }
    }

    public enum TaskDialogCommandLinkId { CommandLink1, CommandLink2 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Close = 1 }

    public enum TaskDialogResult { None, Close, CommandLink1, CommandLink2 }

    // Printed on the console and answered from Console.In: 1 or 2 for a command link, close for
    // Close, an empty line for the default button; the end of input closes the dialog.
    public class TaskDialog
    {
        private readonly string _title;
        private readonly List<string> _links = new List<string>();

        public TaskDialog(string title) { _title = title; }

        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent)
        {
            _links.Add(((int)id + 1) + ") " + mainContent + " — " + supportingContent);
        }

        public TaskDialogResult Show()
        {
            Screen.Show("[" + _title + "] " + MainInstruction + (MainContent != null ? " " + MainContent : ""));
            foreach (string link in _links) Console.WriteLine("  " + link);
            while (true)
            {
                Console.WriteLine("  answer: 1-" + _links.Count + ", close, or empty for the default");
                string answer = Console.In.ReadLine();
                if (answer == null || answer.Trim() == "close") return TaskDialogResult.Close;
                if (answer.Trim() == "") return DefaultButton;
                int n;
                if (int.TryParse(answer.Trim(), out n) && n >= 1 && n <= _links.Count)
                    return TaskDialogResult.CommandLink1 + (n - 1);
            }
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Screen.Show("[" + title + "] " + mainInstruction.Replace("\n", "\n  "));
            return TaskDialogResult.Close;
        }
    }
}
