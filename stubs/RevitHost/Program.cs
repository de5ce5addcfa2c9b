/*
 * Stand-in for Revit, not Revit: the short console host that is the add-in's start here. It reads
 * the .addin manifest named on its command line, loads the assembly and class that the manifest
 * names and calls OnStartup; it holds a small sample model, pumps WinForms messages and runs the
 * raised external events on its main thread, and reads console lines: "select ID..." (a user
 * picking in Revit), "off" / "on" (the add-in's StopWatching / StartWatching), "quit".
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono RevitHost.exe <manifest.addin>");
                return 2;
            }
            IExternalApplication addIn = LoadAddIn(args[0]);
            UIApplication uiApp = SampleModel();
            UIControlledApplication ctrl = new UIControlledApplication();

            // Console lines are read on a thread of their own so the main thread keeps pumping;
            // task dialogs take their answers from the same queue through Console.In.
            BlockingCollection<string> lines = new BlockingCollection<string>();
            TextReader stdin = Console.In;
            new Thread(() =>
            {
                string l;
                while ((l = stdin.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            Console.SetIn(new QueueReader(lines));

            Console.WriteLine("[Revit] active document '" + uiApp.ActiveUIDocument.Document.Title
                + "'; commands: select ID..., off, on, quit");
            addIn.OnStartup(ctrl);
            while (!lines.IsCompleted)
            {
                RunRaised(uiApp);
                string line;
                if (!lines.TryTake(out line, 50)) continue;
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                if (words[0] == "select" && words.Skip(1).All(w => int.TryParse(w, out _)))
                    uiApp.ActiveUIDocument.Selection.SetElementIds(words.Skip(1).Select(w => new ElementId(int.Parse(w))).ToList());
                else if (words[0] == "off" || words[0] == "on")
                    addIn.GetType().GetMethod(words[0] == "off" ? "StopWatching" : "StartWatching").Invoke(null, null);
                else
                    Console.WriteLine("[Revit] commands: select ID..., off, on, quit");
            }
            addIn.OnShutdown(ctrl);
            return 0;
        }

        // Creates the class that an Application add-in of the manifest names, from the assembly it
        // names (a path relative to the manifest's folder).
        public static IExternalApplication LoadAddIn(string manifestPath)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(manifestPath);
            XmlNode addIn = xml.SelectSingleNode("/RevitAddIns/AddIn[@Type='Application']");
            string folder = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn["Assembly"].InnerText.Trim()));
            return (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn["FullClassName"].InnerText.Trim(), true));
        }

        // What the host does when Revit is idle: pumps WinForms messages, then runs the raised
        // external events; returns how many ran.
        public static int RunRaised(UIApplication uiApp)
        {
            System.Windows.Forms.Application.DoEvents();
            return ExternalEvent.RunRaised(uiApp);
        }

        // The sample model, as README.md describes it.
        public static UIApplication SampleModel()
        {
            Document project = new Document("Sample Project", false);
            project.ActiveProjectLocation = new ProjectLocation(Math.PI / 6);
            project.Add(new ViewFamilyType(51, "Floor Plan", ViewFamily.FloorPlan));
            project.Add(new ViewFamilyType(52, "3D View", ViewFamily.ThreeDimensional));
            project.Add(new Element(1001, "Wall 1", Box(0, 0, 0, 10, 1, 3)));
            project.Add(new Element(1002, "Column 1", Box(20, 5, 0, 21, 6, 3)));
            project.Add(new Element(1003, "Duct 1", Box(0, 10, 3, 30, 11, 4)));
            project.Add(new Element(1004, "Door 1", Box(5, 0, 0, 6, 1, 2)));
            project.Add(new Element(1005, "Pipe 1", Box(40, 0, 0, 41, 20, 1)));
            Document link = new Document("Structure Link", false);
            link.Add(new Element(3001, "Beam 1", Box(0, 0, 3, 10, 1, 4)));
            project.Add(new RevitLinkInstance(2001, link));
            View3D view3d = project.Add(new View3D(101, "{3D}"));
            view3d.Show(new long[] { 1001, 1002, 1003, 2001 });
            View plan = project.Add(new View(102, "Level 1", ViewType.FloorPlan));
            plan.Show(new long[] { 1001, 1004 });
            project.ActiveView = view3d;

            Document other = new Document("Other Building", false);
            other.Add(new Element(4001, "Wall A", Box(0, 0, 0, 5, 1, 3)));
            Document family = new Document("Door Family", true);
            family.Add(new Element(5001, "Door Panel", Box(0, 0, 0, 1, 0.1, 2)));

            return new UIApplication(new Application(new[] { project, other, family }), new UIDocument(project));
        }

        private static BoundingBoxXYZ Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            return new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };
        }

        private class QueueReader : TextReader
        {
            private readonly BlockingCollection<string> _lines;

            public QueueReader(BlockingCollection<string> lines) { _lines = lines; }

            public override string ReadLine()
            {
                string line;
                return _lines.TryTake(out line, Timeout.Infinite) ? line : null;
            }
        }
    }
}
