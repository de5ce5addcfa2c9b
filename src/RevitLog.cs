/*
 * The add-in's log, which is how a user sees what happened. Written from Revit's main thread and
 * from watcher and timer threads alike.
 */
using System;
using System.IO;
using System.Text;

namespace SyviLix.RevitSwitchBack
{
    internal static class RevitLog
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// In the shared folder but outside the watched *.txt pattern, so a log line never fires
        /// the folder watcher.
        /// </summary>
        internal static readonly string LogPath = Path.Combine(SwitchBackPaths.Dir, "revit_switchback.log");

        /// <summary>
        /// Appends one time-stamped line; a failure is swallowed so logging never breaks a caller.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                lock (_lock)
                {
                    SwitchBackPaths.EnsureDir();
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message
                        + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
