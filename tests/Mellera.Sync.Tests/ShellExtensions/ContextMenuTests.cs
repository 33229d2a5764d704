/*
 * Checks SGSyncContextMenu against the registry values ApplicationHelper writes, where a null
 * result from QueryContextMenu means no menu is shown. The constructor enables the extension and
 * registers two sync roots as one semicolon-joined string, and Dispose disables it and deletes the
 * temp tree. One fact wires the program's message watcher, service and bus into the container and
 * checks that clicking the single menu item delivers a share carrying the item's path. The other
 * facts check cases where no menu appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Castle.MicroKernel.Registration;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.Messaging;
using Mellera.Sync.ShellExtensions;
using Mellera.Sync.Tests.Common;
using Mellera.Sync.Tests.UI;
using Mellera.Sync.UI.Utils;
using Xunit;

namespace Mellera.Sync.Tests.ShellExtensions
{
    /// <summary>
    /// The Explorer menu, driven as Explorer (and examples/ShellHost) drives it, with the registry values that
    /// ApplicationHelper writes for it.
    /// </summary>
    [Collection(SettingsDatabase.Name)]
    public class ContextMenuTests : IDisposable
    {
        /// <summary>
        /// The sync root is a "Sync" folder inside a GUID-named temp folder; Dispose deletes that
        /// parent.
        /// </summary>
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "mellera-shell-" + Guid.NewGuid(), "Sync");

        public ContextMenuTests()
        {
            Directory.CreateDirectory(Path.Combine(m_Root, "sub"));
            ApplicationHelper.EnableShellExtension(true);
            // The "-team" root is registered but never created on disk.
            ApplicationHelper.SetRegistryLocalPath(m_Root + "-team;" + m_Root);
        }

        public void Dispose()
        {
            ApplicationHelper.EnableShellExtension(false);
            Directory.Delete(Path.GetDirectoryName(m_Root), true);
        }

        /// <summary>
        /// True when QueryContextMenu returns a menu for the given selection.
        /// </summary>
        static bool Shows(params string[] selected)
        {
            var menu = new SGSyncContextMenu();
            menu.Initialize(selected);
            return menu.QueryContextMenu() != null;
        }

        [Fact]
        public void ShareOnAnItemInsideASyncFolderReachesTheRunningProgram()
        {
            // The program's side, as App.InstallComponents and StartWatchers set it up.
            Container.Instance.Register(
                Component.For<ExternalMessageWatcher>().ImplementedBy<ExternalMessageWatcher>(),
                Component.For<IExternalMessageService>().ImplementedBy<ExternalMessageService>(),
                Component.For<IMessageBus>().ImplementedBy<MessageBus>());
            var shares = Bus.Receive(Container.Resolve<IMessageBus>().OnShare);
            var item = Path.Combine(m_Root, "sub");
            try
            {
                // OnOwnThread joins, so the watcher has started before the menu thread runs.
                OnOwnThread(() => Container.Resolve<ExternalMessageWatcher>().Start());
                OnOwnThread(() =>
                {
                    var extension = new SGSyncContextMenu();
                    extension.Initialize(new[] { item });
                    // Single requires exactly one ToolStripMenuItem for the selected folder;
                    // PerformClick raises its click as a user would.
                    extension.QueryContextMenu().Items.OfType<ToolStripMenuItem>().Single().PerformClick();
                });

                Assert.Equal(item, shares.Next().LocalPath);
            }
            finally
            {
                // Disposing the container keeps the registered watcher, service and bus out of
                // later facts.
                Container.Dispose();
            }
        }

        /// <summary>
        /// Mono's NetTcpBinding always adds transaction flow, whose listener and factory leave a
        /// TransactionScope open on the thread that opens them; that thread must not be one the
        /// next tests use for the database.
        /// </summary>
        static void OnOwnThread(Action action)
        {
            // The worker's exception is captured and rethrown after Join so that a failure fails
            // the fact instead of being lost on that thread.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
            });
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
        }

        [Fact]
        public void NoMenuOutsideASyncFolderOnTheRootOrForTwoItems()
        {
            // In turn: the parent of a root, a sibling sharing a root's name prefix, a path under
            // a similarly named folder, a root itself, a root in upper case with a trailing
            // separator, and two selected items; none of them shows a menu.
            Assert.False(Shows(Path.GetDirectoryName(m_Root)));
            Assert.False(Shows(m_Root + "-other"));
            Assert.False(Shows(m_Root + "2" + Path.DirectorySeparatorChar + "a.txt"));
            Assert.False(Shows(m_Root));
            Assert.False(Shows(m_Root.ToUpperInvariant() + Path.DirectorySeparatorChar));
            Assert.False(Shows(Path.Combine(m_Root, "sub"), Path.Combine(m_Root, "a.txt")));
        }

        [Fact]
        public void NoMenuWhileTheExtensionIsDisabled()
        {
            // The constructor enabled the extension, so it is turned off here; Dispose turns it
            // off again either way.
            ApplicationHelper.EnableShellExtension(false);
            Assert.False(Shows(Path.Combine(m_Root, "sub")));
        }
    }
}
