using System;
using System.IO;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.ShellExtensions;
using Mellera.Sync.Tests.Common;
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
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "mellera-shell-" + Guid.NewGuid(), "Sync");

        public ContextMenuTests()
        {
            Directory.CreateDirectory(Path.Combine(m_Root, "sub"));
            ApplicationHelper.EnableShellExtension(true);
            ApplicationHelper.SetRegistryLocalPath(m_Root + "-team;" + m_Root);
        }

        public void Dispose()
        {
            ApplicationHelper.EnableShellExtension(false);
            Directory.Delete(Path.GetDirectoryName(m_Root), true);
        }

        static bool Shows(params string[] selected)
        {
            var menu = new SGSyncContextMenu();
            menu.Initialize(selected);
            return menu.QueryContextMenu() != null;
        }

        [Fact]
        public void NoMenuOutsideASyncFolderOnTheRootOrForTwoItems()
        {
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
            ApplicationHelper.EnableShellExtension(false);
            Assert.False(Shows(Path.Combine(m_Root, "sub")));
        }
    }
}
