/*
 * Small modeless progress window shown while a select command is searched for.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyviLix.RevitSwitchBack
{
    internal class SwitchBackProgress : Form
    {
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly Label _message = new Label();

        public SwitchBackProgress()
        {
            Text = "Plus 스위치백";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 70);
            _bar.SetBounds(12, 12, 336, 20);
            _message.SetBounds(12, 40, 336, 20);
            Controls.Add(_bar);
            Controls.Add(_message);
        }

        /// <summary>
        /// Shown over Revit's main window, or without an owner when the handle is IntPtr.Zero.
        /// </summary>
        public void Show(IntPtr owner)
        {
            if (owner == IntPtr.Zero) Show();
            else Show(new OwnerWindow(owner));
            Refresh();
        }

        /// <summary>
        /// Repaints at once, because Revit's main thread is busy while it searches.
        /// </summary>
        public void Update(int percent, string message)
        {
            _bar.Value = percent;
            _message.Text = message;
            Refresh();
        }

        private class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle) { Handle = handle; }

            public IntPtr Handle { get; private set; }
        }
    }
}
