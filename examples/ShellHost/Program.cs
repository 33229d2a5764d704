using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Mellera.Sync.ShellExtensions;

namespace ShellHost
{
    /// <summary>
    /// Does what Explorer does with the context menu extension: hands it the selected paths, asks
    /// whether it shows its menu, creates the menu and clicks its Share item.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());

            var extension = new SGSyncContextMenu();
            extension.Initialize(args);

            var menu = extension.QueryContextMenu();
            if (menu == null)
            {
                Console.WriteLine("No menu for: " + string.Join(", ", args));
                return 1;
            }

            var share = menu.Items.OfType<ToolStripMenuItem>().Single();
            Console.WriteLine("Menu item: " + share.Text);
            share.PerformClick();
            Console.WriteLine("Clicked: " + share.Text);
            return 0;
        }
    }
}
