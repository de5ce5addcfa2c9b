/*
 * External event handlers. Watcher and timer threads only raise the events; Revit then runs these
 * handlers on its main thread with its UIApplication, where the API may be used.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SyviLix.RevitSwitchBack
{
    internal class SwitchBackEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            SwitchBackApp.ExecuteCommandFile(app);
        }

        public string GetName()
        {
            return "Plus 스위치백 - 선택 명령";
        }
    }

    internal class PullEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            SwitchBackApp.ExecutePull(app);
        }

        public string GetName()
        {
            return "Plus 스위치백 - 선택 보내기";
        }
    }

    internal static class ElementIdCompat
    {
        /// <summary>
        /// The element id number as a long.
        /// </summary>
        public static long Value_Compat(this ElementId id)
        {
            return id.Value;
        }
    }
}
