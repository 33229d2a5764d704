// Stand-in for SharpShell's SharpContextMenu. SharpShell is not served by any registry, and
// Windows Explorer, the host that loads a context menu extension through COM, is not rebuilt: this
// class only keeps what the extension uses, plus two public calls through which a host does
// Explorer's part (hand over the selection, ask for the menu).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace SharpShell.SharpContextMenu
{
    public abstract class SharpContextMenu
    {
        public IEnumerable<string> SelectedItemPaths { get; private set; } = Enumerable.Empty<string>();

        protected abstract bool CanShowMenu();

        protected abstract ContextMenuStrip CreateMenu();

        /// <summary>
        /// What Explorer does when the user right-clicks: hands over the selected paths.
        /// </summary>
        public void Initialize(IEnumerable<string> selectedItemPaths)
        {
            SelectedItemPaths = selectedItemPaths.ToList();
        }

        /// <summary>
        /// What Explorer does next: the menu when the extension wants to show one, else null.
        /// </summary>
        public ContextMenuStrip QueryContextMenu()
        {
            return CanShowMenu() ? CreateMenu() : null;
        }

        protected void Log(string message)
        {
            Trace.WriteLine(GetType().Name + ": " + message);
        }

        protected void LogError(string message, Exception exception = null)
        {
            Trace.TraceError(GetType().Name + ": " + message + (exception == null ? string.Empty : Environment.NewLine + exception));
        }
    }
}
