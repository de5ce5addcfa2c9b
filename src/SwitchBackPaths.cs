/*
 * The one shared folder that Revit and the companion program both use, and the files in it.
 */
using System.IO;

namespace SyviLix.RevitSwitchBack
{
    internal static class SwitchBackPaths
    {
        /// <summary>
        /// A fixed folder under the user's temp folder, so both programs find it without settings.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "PlusSwitchBack");
        public static readonly string RequestPath = Path.Combine(Dir, "connect_request.txt");
        public static readonly string AckPath = Path.Combine(Dir, "connect_ack.txt");
        public static readonly string CommandPath = Path.Combine(Dir, "select_command.txt");
        public static readonly string PullRequestPath = Path.Combine(Dir, "pull_request.txt");
        public static readonly string PullResultPath = Path.Combine(Dir, "pull_result.txt");

        public static void EnsureDir()
        {
            if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
        }
    }
}
