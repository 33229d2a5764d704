/*
 * Adds a Share entry to the Explorer context menu for a single file or folder inside one of the
 * current user's sync folders, though not for a sync folder root itself. CanShowMenu decides
 * visibility from two registry values: an enable flag and a semicolon-separated list of local
 * roots. CreateMenu builds one item, and clicking it sends the selected path to an external
 * service over a net.tcp WCF channel. Exceptions are logged and end in a hidden or empty menu
 * instead of reaching Explorer.
 */
using Mellera.Sync.BaseResources;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows.Forms;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Microsoft.Win32;

namespace Mellera.Sync.ShellExtensions
{
    [ComVisible(true)]
    [COMServerAssociation(AssociationType.AllFiles)]
    [COMServerAssociation(AssociationType.Directory)]
    [Guid("9523104E-CBD0-4FE0-AC93-0F699C0C645E")]
    public class SGSyncContextMenu : SharpContextMenu
    {
        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so the flag and the root list apply per user.
        /// </summary>
        private static readonly string RegistryKey_OverlayRoot = "Software\\Mellera\\SyncOverlay";
        private static readonly string RegistryValueName_Enable = "Enable";
        private static readonly string RegistryValueName_LocalPath = "LocalPath";


        public SGSyncContextMenu()
        { }

        protected override bool CanShowMenu()
        {
            try
            {
                Log("CanShowMenu()");

                // The click handler later reads First(), which relies on exactly one path having
                // been selected here.
                if (this.SelectedItemPaths.Count() != 1)
                {
                    Log("CanShowMenu() - More then one item selected");
                    return false;
                }

                if (!IsShellExtensionEnabled())
                {
                    Log("CanShowMenu() - ShellExtension disabled");
                    return false;
                }

                var selectedItem = SelectedItemPaths.First();

                string syncFolderPath = GetSyncFolderPathFromFilePath(selectedItem);
                if (string.IsNullOrEmpty(syncFolderPath))
                {
                    Log("CanShowMenu() - File not in syncfolder");
                    return false;
                }
                // Letter case and a trailing separator do not make another path of the root.
                if (string.Equals(syncFolderPath.TrimEnd('\\', '/'), selectedItem.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))//We are on the syncfolder and not on a subdir or file inside of the syncfolder.
                {
                    Log("CanShowMenu() - Path is syncfolder");
                    return false;
                }
                Log("CanShowMenu() - Returns true");
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                return false;
            }
        }

        protected override ContextMenuStrip CreateMenu()
        {
            var menu = new ContextMenuStrip();
            try
            {
                Log("CreateMenu()");
                ApplicationHelper.SetCulture("");
                // The icon is needed only to make the 16x16 bitmap, so it is disposed once
                // ToBitmap has run.
                var icon = new System.Drawing.Icon(ResourceHelper.SystrayIcon_ProgramIcon, new System.Drawing.Size(16, 16));
                var shareMenuItem = new ToolStripMenuItem() { Text = ResourceHelper.Explorer_ContextMenu_Share, Image = icon.ToBitmap() };
                icon.Dispose();

                shareMenuItem.Click += ShareMenuItem_Click;

                menu.Items.Add(shareMenuItem);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
            // Returned even after a failure, in which case the menu may have no items.
            return menu;
        }

        /// <summary>
        /// Nothing awaits an async void handler, so any exception must be caught and logged here.
        /// </summary>
        private async void ShareMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                var selectedItem = SelectedItemPaths.First();
                await ShareImplementation(selectedItem);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        private async Task ShareImplementation(string filePath)
        {
            // A new channel is made per click. It is closed after a successful call; on failure it
            // is aborted and the error is rethrown for the handler to log.
            var service = ChannelFactory<IExternalMessageService>.CreateChannel(new NetTcpBinding(), new EndpointAddress(ConfigurationHelper.ExternalCommunicationUrl));
            try
            {
                service.Share(filePath);
                ((ICommunicationObject)service).Close();
            }
            catch
            {
                ((ICommunicationObject)service).Abort();
                throw;
            }

            // Awaiting an already completed task adds no asynchrony, so the share runs
            // synchronously on the click's thread.
            await Task.FromResult(0);
        }

        private static bool IsShellExtensionEnabled()
        {
            // Only the exact value 1 enables the menu. A missing key or value yields default 0, so
            // the menu stays hidden.
            return GetRegistryValue<int>(RegistryKey_OverlayRoot, RegistryValueName_Enable) == 1;
        }

        private static string GetSyncFolderPathFromFilePath(string targetFile)
        {
            // If LocalPath is absent, the helper returns null and Split throws, which CanShowMenu
            // catches by hiding the menu.
            var syncFolderPaths = GetRegistryValue<string>(RegistryKey_OverlayRoot, RegistryValueName_LocalPath).Split(';');
            foreach (var syncPath in syncFolderPaths)
            {
                // The path must be the root or continue after it with a separator, so a sibling
                // folder whose name starts with the sync path is not inside it. The first listed
                // root that matches wins.
                var root = syncPath.TrimEnd('\\', '/');
                // With root C:\Sync, C:\Sync\a.txt matches because index 7 holds a separator, but
                // C:\SyncOther\a.txt does not because index 7 holds 'O'. The untrimmed list entry
                // is returned.
                if (targetFile.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    && (targetFile.Length == root.Length || targetFile[root.Length] == '\\' || targetFile[root.Length] == '/'))
                    return syncPath;
            }

            return null;
        }

        private static T GetRegistryValue<T>(string keyName, string valueName)
        {
            T retValue = default(T);
            // OpenSubKey with one argument opens the key read-only. A value that
            // Convert.ChangeType cannot turn into T throws to the caller.
            var rk = Registry.CurrentUser.OpenSubKey(keyName);
            if (rk != null)
            {
                var value = rk.GetValue(valueName);

                if (value != null)
                    retValue = (T)Convert.ChangeType(value, typeof(T));

                rk.Close();
            }

            return retValue;
        }
    }
}
