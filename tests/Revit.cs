using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyviLix.RevitSwitchBack.Tests
{
    /// <summary>
    /// Drives the add-in the way the stand-in Revit host does: loaded through its manifest and
    /// started once for the whole run, like one Revit session, with files written into the shared
    /// folder and the raised external events run on the test's thread.
    /// </summary>
    internal static class Revit
    {
        public static readonly string StartupLog;
        public static readonly string AckAfterStartup;

        static Revit()
        {
            SwitchBackPaths.EnsureDir();
            foreach (string f in Directory.GetFiles(SwitchBackPaths.Dir)) File.Delete(f);
            File.WriteAllText(SwitchBackPaths.RequestPath, "");
            string folder = Path.GetDirectoryName(new Uri(typeof(Revit).Assembly.CodeBase).LocalPath);
            IExternalApplication addIn = RevitHost.Program.LoadAddIn(Path.Combine(folder, "SyviLix.RevitSwitchBack.addin"));
            Assert.IsType<SwitchBackApp>(addIn);
            addIn.OnStartup(new UIControlledApplication());
            StartupLog = File.ReadAllText(RevitLog.LogPath);
            AckAfterStartup = File.Exists(SwitchBackPaths.AckPath) ? File.ReadAllText(SwitchBackPaths.AckPath) : null;
        }

        public static string NorthOffsetPath { get { return Path.Combine(SwitchBackPaths.Dir, "north_offset.txt"); } }

        /// <summary>
        /// Linked and not switched off, whatever an earlier test left.
        /// </summary>
        public static void Linked()
        {
            File.WriteAllText(SwitchBackPaths.RequestPath, "");
            SwitchBackApp.StartWatching();
            Assert.True(File.Exists(SwitchBackPaths.AckPath));
        }

        /// <summary>
        /// Writes a select command and runs the raised events until it is consumed; the answers
        /// are the console lines the task dialogs read. Returns what the host printed.
        /// </summary>
        public static string Command(UIApplication ui, string command, string answers)
        {
            Linked();
            File.WriteAllText(SwitchBackPaths.CommandPath, command);
            return Pump(ui, answers, () => !File.Exists(SwitchBackPaths.CommandPath));
        }

        public static string Pump(UIApplication ui, string answers, Func<bool> done)
        {
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(answers));
            try
            {
                WaitFor(done, () => RevitHost.Program.RunRaised(ui));
                return output.ToString();
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
        }

        public static void WaitFor(Func<bool> done, Action each = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                if (each != null) each();
                Thread.Sleep(20);
            }
        }

        public static int LogMark() { return File.ReadAllText(RevitLog.LogPath).Length; }

        public static string LogSince(int mark) { return File.ReadAllText(RevitLog.LogPath).Substring(mark); }

        public static long[] Selected(UIApplication ui)
        {
            return ui.ActiveUIDocument.Selection.GetElementIds().Select(id => id.Value).ToArray();
        }

        public static IList<XYZ> Zoom(UIApplication ui, View view)
        {
            return ui.ActiveUIDocument.GetOpenUIViews().Single(u => u.ViewId == view.Id).GetZoomCorners();
        }

        public static void Near(XYZ actual, double x, double y, double z)
        {
            Assert.Equal(x, actual.X, 3);
            Assert.Equal(y, actual.Y, 3);
            Assert.Equal(z, actual.Z, 3);
        }
    }
}
