/*
 * Serves the sync client's UI with branded images, tray icons, pack URIs for those icons and
 * localized texts, all through static properties that pass a key to a few private helpers. Images
 * and icons are read by key from a ResourceManager built over the branding assembly, and pack URIs
 * are built from that same assembly's simple name. A text property calls GetString, which gets the
 * raw phrase from GetPhrase (branding first, then the built-in set) and then fills in placeholders
 * from other phrases, ConfigurationHelper values, the clock and this assembly's version. Both
 * managers, the branding assembly name and the version string are cached in static fields the
 * first time they are needed, so no setup call has to come before any property read.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Resources;
using Mellera.Sync.BaseResources.Resources;
using Mellera.Sync.Common.Helpers;

namespace Mellera.Sync.BaseResources
{
    /// <summary>
    /// Static facade over two resource sets. Images and icons come only from the branding assembly.
    /// Texts come from the branding set first and fall back to this assembly's built-in set. Every
    /// member is static, and the managers are created on first use. The class holds no per-instance
    /// state.
    /// </summary>
    public class ResourceHelper
	{
        /// <summary>
        /// One logger for the class. GetString uses it to record lookup failures before returning
        /// "###".
        /// </summary>
        private static readonly log4net.ILog logger =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Volatile so the lazy initializers publish fully constructed managers to other threads
        /// without a lock.
        /// </summary>
        private static volatile ResourceManager m_BrandingResourceManager = null;
        /// <summary>
        /// Holds the built-in text set. GetPhrase creates and reads it only after the branding set
        /// returns null or empty for a key. If branding supplies every requested text, this field
        /// can stay null for the whole run.
        /// </summary>
        private static volatile ResourceManager m_ApplicationResourceManager = null;
        /// <summary>
        /// Cached simple name of the branding assembly, used only to build pack URIs.
        /// </summary>
        private static string m_BrandingAssemblyName = null;

        #region Images

        /// <summary>
        /// Image properties fetch from the branding set on every access, with no caching in this
        /// class. Whether the same instance comes back each time depends on ResourceManager.
        /// Callers should not assume they own a shared object or may dispose it.
        /// </summary>
        public static Image Logo
        {
            // Reads the key "Logo" from branding. If the entry is absent, the caller gets null
            // rather than an exception, so code that uses this property must handle a missing
            // picture itself.
            get { return GetImage("Logo"); }
        }

        /// <summary>
        /// As with the other image properties here, the key is the property name with its exact
        /// spelling. The branding assembly must embed an entry named InfoTooltipImage16 for this to
        /// return anything.
        /// </summary>
        public static Image InfoTooltipImage16
        {
            get { return GetImage("InfoTooltipImage16"); }
        }

        /// <summary>
        /// WizardLogo and WizardBackground are separate keys. A branding set that provides one but
        /// not the other yields an image for the first and null for the second.
        /// </summary>
        public static Image WizardLogo
        {
            get { return GetImage("WizardLogo"); }
        }

        public static Image WizardBackground
        {
            get { return GetImage("WizardBackground"); }
        }

        public static Image Folder
        {
            get { return GetImage("Folder"); }
        }

        /// <summary>
        /// The tour images are four independent keys, TourStep0 through TourStep3. No index or
        /// sequence is computed here, and each property resolves only its own entry.
        /// </summary>
        public static Image TourStep1
        {
            get { return GetImage("TourStep1"); }
        }
            
        public static Image TourStep2
        {
            get { return GetImage("TourStep2"); }
        }

        public static Image TourStep3
        {
            get { return GetImage("TourStep3"); }
        }

        /// <summary>
        /// TourStep0 is declared after TourStep3, but declaration order has no effect. It is looked
        /// up by its own key like the others.
        /// </summary>
        public static Image TourStep0
        {
            get { return GetImage("TourStep0"); }
        }

        /// <summary>
        /// The tray icon URIs and the icons below share the keys Online, Offline, Working and
        /// Error. The URI form needs an .ico file under Resources in the branding assembly. The
        /// Icon form needs a resource entry with the same key. Branding must provide both.
        /// </summary>
        public static Uri SystrayIconUri_Online
        {
            // The state name goes into GetIconUri unchanged. It serves both as the .ico file name
            // in the pack URI and as the resource key read by SystrayIcon_Online further down.
            get { return GetIconUri("Online"); }
        }
        public static Uri SystrayIconUri_Offline
        {
            // Building this Uri does not check that Offline.ico exists in the branding assembly. A
            // missing file surfaces only when something later loads from the URI.
            get { return GetIconUri("Offline"); }
        }
        public static Uri SystrayIconUri_Working
        {
            // Same pattern with the key "Working". Each read rebuilds the Uri, but the assembly
            // name inside it comes from the cached field after the first call.
            get { return GetIconUri("Working"); }
        }
        public static Uri SystrayIconUri_Error
        {
            // Same pattern with the key "Error". The key is not validated, so any spelling
            // difference from the embedded file name produces a URI that points nowhere.
            get { return GetIconUri("Error"); }
        }

        //Icons for systray
        public static System.Drawing.Icon SystrayIcon_Online
        {
            // Returns null if branding has no "Online" entry. The result is cast to Icon, not
            // Image, so an entry stored as a plain bitmap under this key fails the cast instead of
            // returning a picture.
            get { return GetIcon("Online"); }
        }
        public static System.Drawing.Icon SystrayIcon_Offline
        {
            // Reads branding key "Offline" through GetIcon. The first icon or image read in a
            // process can be the call that builds the branding manager.
            get { return GetIcon("Offline"); }
        }
        public static System.Drawing.Icon SystrayIcon_Working
        {
            // Reads branding key "Working". No state-to-icon mapping exists here, because each
            // property names its key directly.
            get { return GetIcon("Working"); }
        }
        public static System.Drawing.Icon SystrayIcon_Error
        {
            // Reads branding key "Error". This is the same key that SystrayIconUri_Error turns
            // into Error.ico.
            get { return GetIcon("Error"); }
        }
        /// <summary>
        /// There is no URI counterpart for the program icon. For this entry, this class requires
        /// only the Icon resource, not an .ico file under Resources.
        /// </summary>
        public static System.Drawing.Icon SystrayIcon_ProgramIcon
        {
            // The program icon is read under the key "SyncClient", not under a state name.
            get { return GetIcon("SyncClient"); }
        }

        #endregion

        #region Strings

        /// <summary>
        /// Every string property re-runs the lookup and all substitutions on each read. No result
        /// is cached. A change of UI culture or configuration shows up on the next access. A
        /// missing key shows up as "###" rather than an exception.
        /// </summary>
        public static string WizardStepLicense_DescLabel
        {
            // The key matches the property name. The returned text already has known placeholders
            // such as %productname% filled in, or is "###" when resolution fails.
            get { return GetString("WizardStepLicense_DescLabel"); }
        }

        public static string WizardStepLicense_HeaderLabel
        {
            get { return GetString("WizardStepLicense_HeaderLabel"); }
        }

        public static string WizardStepLicense_ComputerNameLabel
        {
            // This is a different key from AccountSettings_ComputerNameLabel. If branding
            // overrides one, the other keeps its built-in text.
            get { return GetString("WizardStepLicense_ComputerNameLabel"); }
        }


        public static string ErrorMsg_Title
        {
            // Only the title text. Each message body below is its own key and is resolved on its
            // own.
            get { return GetString("ErrorMsg_Title"); }
        }

        public static string ErrorMsg_General_GeneralError_LoggedInToOtherAccountMessage
        {
            // The key repeats "General" exactly as the property name does. Resource files must
            // match that spelling for this lookup to succeed.
            get { return GetString("ErrorMsg_General_GeneralError_LoggedInToOtherAccountMessage"); }
        }

        public static string ErrorMsg_GeneralError_Message
        {
            get { return GetString("ErrorMsg_GeneralError_Message"); }
        }

        public static string ErrorMsg_LoginError_AccountIdDoesNotMatch_Message
        {
            get { return GetString("ErrorMsg_LoginError_AccountIdDoesNotMatch_Message"); }
        }

        public static string ErrorMsg_General_UnhandledException_Message
        {
            get { return GetString("ErrorMsg_General_UnhandledException_Message"); }
        }

        public static string ErrorMsg_General_Unauthorized_Message
        {
            get { return GetString("ErrorMsg_General_Unauthorized_Message"); }
        }

        public static string ErrorMsg_General_ShareNotFound_Message
        {
            get { return GetString("ErrorMsg_General_ShareNotFound_Message"); }
        }

        public static string ErrorMsg_General_ServiceUnavailable_Message
        {
            get { return GetString("ErrorMsg_General_ServiceUnavailable_Message"); }
        }

        public static string ErrorMsg_AccountSettings_RootNotFound_Message
        {
            // The property name says AccountSettings, but the key actually read is
            // ErrorMsg_General_RootNotFound_Message. Resource files must carry the key as written
            // here, not the property name.
            get { return GetString("ErrorMsg_General_RootNotFound_Message"); }
        }

        public static string ErrorMsg_General_ProxyAuthenticationRequired_Message
        {
            get { return GetString("ErrorMsg_General_ProxyAuthenticationRequired_Message"); }
        }

        public static string ErrorMsg_General_PathResourceNotFound_Message
        {
            get { return GetString("ErrorMsg_General_PathResourceNotFound_Message"); }
        }

        public static string ErrorMsg_General_OutOfLicense_Message
        {
            get { return GetString("ErrorMsg_General_OutOfLicense_Message"); }
        }

        public static string ErrorMsg_General_MissingProduct_Message
        {
            get { return GetString("ErrorMsg_General_MissingProduct_Message"); }
        }

        public static string ErrorMsg_General_LockedDueToPayment_Message
        {
            get { return GetString("ErrorMsg_General_LockedDueToPayment_Message"); }
        }

        public static string ErrorMsg_General_LicenseNotFound_Message
        {
            get { return GetString("ErrorMsg_General_LicenseNotFound_Message"); }
        }

        public static string ErrorMsg_General_InternalServerError_Message
        {
            get { return GetString("ErrorMsg_General_InternalServerError_Message"); }
        }

        public static string ErrorMsg_General_InsufficientStorage_Message
        {
            get { return GetString("ErrorMsg_General_InsufficientStorage_Message"); }
        }

        public static string ErrorMsg_General_DuplicateClientName_Message
        {
            get { return GetString("ErrorMsg_General_DuplicateClientName_Message"); }
        }

        public static string ErrorMsg_AccountSettings_DriveTypeNotFixed_Message
        {
            // As with RootNotFound above, the key read is
            // ErrorMsg_General_DriveTypeNotFixed_Message, not the property name. The wizard's
            // inline text for the same condition is a separate key, read by
            // WizardStepSyncFolderLocationViewModel_InlineErrorMsg_DriveTypeNotFixed.
            get { return GetString("ErrorMsg_General_DriveTypeNotFixed_Message"); }
        }

        public static string ErrorMsg_General_ConstraintError_Message
        {
            get { return GetString("ErrorMsg_General_ConstraintError_Message"); }
        }

        public static string ErrorMsg_General_ConnectionError_Message
        {
            get { return GetString("ErrorMsg_General_ConnectionError_Message"); }
        }

        public static string ErrorMsg_General_BruteForceLocked_Message
        {
            get { return GetString("ErrorMsg_General_BruteForceLocked_Message"); }
        }

        public static string ErrorMsg_General_AccountLocked_Message
        {
            get { return GetString("ErrorMsg_General_AccountLocked_Message"); }
        }

        public static string ErrorMsg_General_AccountHasExpired_Message
        {
            get { return GetString("ErrorMsg_General_AccountHasExpired_Message"); }
        }

        public static string ErrorMsg_AccountSettings_UnSuccessfulSyncFolderDeleteInMoveSyncFolderOperationException_Message
        {
            // The key is identical to this long property name. Shortening either one without the
            // other breaks the lookup and yields "###".
            get { return GetString("ErrorMsg_AccountSettings_UnSuccessfulSyncFolderDeleteInMoveSyncFolderOperationException_Message"); }
        }

        public static string ErrorMsg_General_UnallowedSyncFolderLocationException_Message
        {
            // This works the other way round from the two above. The property is named under
            // General, but the key read lives under ErrorMsg_AccountSettings_.
            get { return GetString("ErrorMsg_AccountSettings_UnallowedSyncFolderLocationException_Message"); }
        }

        public static string AccountSettings_AllowWebloginCheckBox
        {
            get { return GetString("AccountSettings_AllowWebloginCheckBox"); }
        }

        public static string AccountSettings_ComputerNameLabel
        {
            // This is separate from WizardStepLicense_ComputerNameLabel, so the two labels can
            // differ per branding.
            get { return GetString("AccountSettings_ComputerNameLabel"); }
        }

        public static string AccountSettings_HomeSyncFolderLocationButton
        {
            get { return GetString("AccountSettings_HomeSyncFolderLocationButton"); }
        }

        public static string AccountSettings_HomeSyncFolderLocationLabel
        {
            get { return GetString("AccountSettings_HomeSyncFolderLocationLabel"); }
        }

        public static string AccountSettings_HomeTab
        {
            // HomeTab and TeamTab (346) are independent keys with no shared fallback between them.
            get { return GetString("AccountSettings_HomeTab"); }
        }

        public static string AccountSettings_SelectiveSyncHomeButton
        {
            get { return GetString("AccountSettings_SelectiveSyncHomeButton"); }
        }

        public static string AccountSettings_SelectiveSyncHomeDesc
        {
            get { return GetString("AccountSettings_SelectiveSyncHomeDesc"); }
        }

        public static string AccountSettings_SelectiveSyncTeamButton
        {
            get { return GetString("AccountSettings_SelectiveSyncTeamButton"); }
        }

        public static string AccountSettings_SelectiveSyncTeamDesc
        {
            get { return GetString("AccountSettings_SelectiveSyncTeamDesc"); }
        }

        public static string AccountSettings_TeamSyncFolderLocationButton
        {
            get { return GetString("AccountSettings_TeamSyncFolderLocationButton"); }
        }

        public static string AccountSettings_TeamSyncFolderLocationLabel
        {
            get { return GetString("AccountSettings_TeamSyncFolderLocationLabel"); }
        }

        public static string AccountSettings_TeamTab
        {
            get { return GetString("AccountSettings_TeamTab"); }
        }

        public static string AccountSettings_UnlinkButton
        {
            get { return GetString("AccountSettings_UnlinkButton"); }
        }

        public static string AccountSettings_UsernameLabel
        {
            get { return GetString("AccountSettings_UsernameLabel"); }
        }

        public static string ApplicationStateText_Error
        {
            get { return GetString("ApplicationStateText_Error"); }
        }

        public static string ApplicationStateText_InsufficientStorage
        {
            get { return GetString("ApplicationStateText_InsufficientStorage"); }
        }

        public static string ApplicationStateText_Offline
        {
            get { return GetString("ApplicationStateText_Offline"); }
        }

        public static string ApplicationStateText_Paused
        {
            get { return GetString("ApplicationStateText_Paused"); }
        }

        public static string ApplicationStateText_Ready
        {
            get { return GetString("ApplicationStateText_Ready"); }
        }

        public static string ApplicationStateText_ReadyWithProgress
        {
            // Only the fixed placeholders that GetString knows are replaced. Any other token in
            // this text, such as a progress value marker, comes back unchanged for the caller to
            // fill in.
            get { return GetString("ApplicationStateText_ReadyWithProgress"); }
        }

        public static string ApplicationStateText_Starting
        {
            get { return GetString("ApplicationStateText_Starting"); }
        }

        public static string ApplicationStateText_Syncing
        {
            get { return GetString("ApplicationStateText_Syncing"); }
        }

        public static string ApplicationStateText_TrialEnded
        {
            get { return GetString("ApplicationStateText_TrialEnded"); }
        }

        public static string ContextMenu_BrowseWeb
        {
            get { return GetString("ContextMenu_BrowseWeb"); }
        }

        public static string ContextMenu_Exit
        {
            get { return GetString("ContextMenu_Exit"); }
        }

        public static string ContextMenu_FreeSpace
        {
            // Any amount of space shown with this label is not inserted here. GetString
            // substitutes only product, folder, company, year, version and website values.
            get { return GetString("ContextMenu_FreeSpace"); }
        }

        public static string ContextMenu_Help
        {
            get { return GetString("ContextMenu_Help"); }
        }

        public static string ContextMenu_ManageAccount
        {
            get { return GetString("ContextMenu_ManageAccount"); }
        }

        public static string ContextMenu_OpenHomeFolder
        {
            get { return GetString("ContextMenu_OpenHomeFolder"); }
        }

        public static string ContextMenu_OpenTeamFolder
        {
            get { return GetString("ContextMenu_OpenTeamFolder"); }
        }

        public static string ContextMenu_Pause
        {
            get { return GetString("ContextMenu_Pause"); }
        }

        public static string ContextMenu_Recent
        {
            get { return GetString("ContextMenu_Recent"); }
        }

        public static string ContextMenu_Refresh
        {
            get { return GetString("ContextMenu_Refresh"); }
        }

        public static string ContextMenu_Resume
        {
            get { return GetString("ContextMenu_Resume"); }
        }

        public static string ContextMenu_Settings
        {
            get { return GetString("ContextMenu_Settings"); }
        }

        public static string ContextMenu_UsedSpace
        {
            // Same as FreeSpace: the caller adds any numbers, and unknown tokens pass through
            // untouched.
            get { return GetString("ContextMenu_UsedSpace"); }
        }

        public static string ExcludeFolders_DeselectAllHyperLink
        {
            get { return GetString("ExcludeFolders_DeselectAllHyperLink"); }
        }

        public static string ExcludeFolders_SelectAllHyperLink
        {
            get { return GetString("ExcludeFolders_SelectAllHyperLink"); }
        }

        public static string Explorer_ContextMenu_Share
        {
            get { return GetString("Explorer_ContextMenu_Share"); }
        }

        public static string Explorer_FavouriteName_Home
        {
            // Explorer_FavouriteName_Home is unrelated to the SyncFolderName_Home phrase that
            // GetString inserts for %homesyncfoldername%. Changing one does not change the other.
            get { return GetString("Explorer_FavouriteName_Home"); }
        }

        public static string Explorer_FavouriteName_Team
        {
            get { return GetString("Explorer_FavouriteName_Team"); }
        }

        public static string Explorer_SyncFolderName_Home
        {
            // Explorer_SyncFolderName_Home is also a different key from SyncFolderName_Home. The
            // two can hold different values, and only the latter feeds placeholder expansion.
            get { return GetString("Explorer_SyncFolderName_Home"); }
        }

        public static string Explorer_SyncFolderName_Team
        {
            get { return GetString("Explorer_SyncFolderName_Team"); }
        }

        /// <summary>
        /// This is returned after placeholder substitution like any other text. Any further
        /// formatting of it happens in the caller.
        /// </summary>
        public static string FormatedDataStringWithUnit
        {
            get { return GetString("FormatedDataStringWithUnit"); }
        }

        public static string GeneralSettings_CreateLogFileButton
        {
            get { return GetString("GeneralSettings_CreateLogFileButton"); }
        }

        public static string GeneralSettings_CreateLogFileLabel
        {
            get { return GetString("GeneralSettings_CreateLogFileLabel"); }
        }

        public static string GeneralSettings_DebugModeCheckbox
        {
            get { return GetString("GeneralSettings_DebugModeCheckbox"); }
        }

        public static string GeneralSettings_GoToWebsiteHyperlink
        {
            get { return GetString("GeneralSettings_GoToWebsiteHyperlink"); }
        }

        public static string GeneralSettings_MaxDownloadSpeedLimitApplyButton
        {
            get { return GetString("GeneralSettings_MaxDownloadSpeedLimitApplyButton"); }
        }

        public static string GeneralSettings_MaxDownloadSpeedLimitLabel
        {
            get { return GetString("GeneralSettings_MaxDownloadSpeedLimitLabel"); }
        }

        public static string GeneralSettings_MaxDownloadSpeedLimitUnitLabel
        {
            get { return GetString("GeneralSettings_MaxDownloadSpeedLimitUnitLabel"); }
        }

        public static string GeneralSettings_MaxUploadSpeedLimitApplyButton
        {
            get { return GetString("GeneralSettings_MaxUploadSpeedLimitApplyButton"); }
        }

        public static string GeneralSettings_MaxUploadSpeedLimitLabel
        {
            get { return GetString("GeneralSettings_MaxUploadSpeedLimitLabel"); }
        }

        public static string GeneralSettings_MaxUploadSpeedLimitUnitLabel
        {
            get { return GetString("GeneralSettings_MaxUploadSpeedLimitUnitLabel"); }
        }

        public static string GeneralSettings_ShowNotificationsCheckbox
        {
            get { return GetString("GeneralSettings_ShowNotificationsCheckbox"); }
        }

        public static string GeneralSettings_StartWithWindowsCheckbox
        {
            get { return GetString("GeneralSettings_StartWithWindowsCheckbox"); }
        }

        public static string GeneralSettings_VersionLabel
        {
            get { return GetString("GeneralSettings_VersionLabel"); }
        }

        public static string Login_CancelButton
        {
            get { return GetString("Login_CancelButton"); }
        }

        public static string Login_DescLabel
        {
            get { return GetString("Login_DescLabel"); }
        }

        public static string Login_ExitDialog_Message
        {
            // The login exit dialog and the main window exit dialog (640, 645) use separate keys,
            // so each can be branded on its own.
            get { return GetString("Login_ExitDialog_Message"); }
        }

        public static string Login_ExitDialog_Title
        {
            get { return GetString("Login_ExitDialog_Title"); }
        }

        public static string Login_ForgotPasswordHyperLink
        {
            get { return GetString("Login_ForgotPasswordHyperLink"); }
        }

        public static string Login_HeaderLabel
        {
            get { return GetString("Login_HeaderLabel"); }
        }

        public static string Login_LoginButton
        {
            get { return GetString("Login_LoginButton"); }
        }

        public static string Login_PasswordLabel
        {
            get { return GetString("Login_PasswordLabel"); }
        }

        public static string Login_Title
        {
            get { return GetString("Login_Title"); }
        }

        public static string Login_UnlinkHyperLink
        {
            get { return GetString("Login_UnlinkHyperLink"); }
        }

        public static string Login_UsernameLabel
        {
            get { return GetString("Login_UsernameLabel"); }
        }

        public static string MainWindow_AccountTab
        {
            get { return GetString("MainWindow_AccountTab"); }
        }

        public static string MainWindow_ExitDialog_Message
        {
            get { return GetString("MainWindow_ExitDialog_Message"); }
        }

        public static string MainWindow_ExitDialog_Title
        {
            get { return GetString("MainWindow_ExitDialog_Title"); }
        }

        public static string MainWindow_GenralTab
        {
            // The key has exactly this spelling. ResourceManager lookups are case-sensitive and
            // exact by default, so the resource entry must match it character for character.
            get { return GetString("MainWindow_GenralTab"); }
        }

        public static string MainWindow_ProxyTab
        {
            get { return GetString("MainWindow_ProxyTab"); }
        }

        public static string MainWindow_Title
        {
            get {
                // Behaves like the single-line getters, re-resolving the title on every read.
                return GetString("MainWindow_Title");
            }
        }

        public static string MessageBox_CancelShareDialogCaption
        {
            get { return GetString("MessageBox_CancelShareDialogCaption"); }
        }

        public static string MessageBox_CancelShareDialogMessage
        {
            get { return GetString("MessageBox_CancelShareDialogMessage"); }
        }

        public static string MessageBox_LogFileCreatedCaption
        {
            get { return GetString("MessageBox_LogFileCreatedCaption"); }
        }

        public static string MessageBox_LogFileCreatedMessage
        {
            get { return GetString("MessageBox_LogFileCreatedMessage"); }
        }

        public static string MessageBox_MoveSyncFolderConflictCaption
        {
            get { return GetString("MessageBox_MoveSyncFolderConflictCaption"); }
        }

        public static string MessageBox_MoveSyncFolderConflictMessage
        {
            get { return GetString("MessageBox_MoveSyncFolderConflictMessage"); }
        }

        public static string MessageBox_RemoveShareCaption
        {
            get { return GetString("MessageBox_RemoveShareCaption"); }
        }

        public static string MessageBox_RemoveShareMessage
        {
            get { return GetString("MessageBox_RemoveShareMessage"); }
        }

        public static string NoLicense_BuyHyperLink
        {
            get { return GetString("NoLicense_BuyHyperLink"); }
        }

        public static string NoLicense_DescLabel
        {
            get { return GetString("NoLicense_DescLabel"); }
        }

        public static string NoLicense_HeaderLabel
        {
            get { return GetString("NoLicense_HeaderLabel"); }
        }

        public static string NoLicense_OkButton
        {
            get { return GetString("NoLicense_OkButton"); }
        }

        public static string NoLicense_Title
        {
            get { return GetString("NoLicense_Title"); }
        }

        public static string NoLicense_UnlinkHyperLink
        {
            get { return GetString("NoLicense_UnlinkHyperLink"); }
        }

        public static string NotificationMessageGeneralTitle
        {
            get { return GetString("NotificationMessageGeneralTitle"); }
        }

        public static string NotificationMessageText_FirstTimeInfo
        {
            get { return GetString("NotificationMessageText_FirstTimeInfo"); }
        }

        public static string NotificationMessageText_InsufficientStorage
        {
            get { return GetString("NotificationMessageText_InsufficientStorage"); }
        }

        public static string NotificationMessageText_SyncFinised
        {
            // The key spelling matches the property name exactly, and the resource entry must use
            // the same spelling.
            get { return GetString("NotificationMessageText_SyncFinised"); }
        }

        public static string NotificationMessageText_TrialEnded
        {
            get { return GetString("NotificationMessageText_TrialEnded"); }
        }

        public static string NotificationMessageText_TrialInfo
        {
            get { return GetString("NotificationMessageText_TrialInfo"); }
        }

        public static string ProxySettings_ApplyButton
        {
            get { return GetString("ProxySettings_ApplyButton"); }
        }

        public static string ProxySettings_PasswordLabel
        {
            get { return GetString("ProxySettings_PasswordLabel"); }
        }

        public static string ProxySettings_ProxySettingRadioButton_AutoDetect
        {
            get { return GetString("ProxySettings_ProxySettingRadioButton_AutoDetect"); }
        }

        public static string ProxySettings_ProxySettingRadioButton_Manual
        {
            get { return GetString("ProxySettings_ProxySettingRadioButton_Manual"); }
        }

        public static string ProxySettings_ProxySettingRadioButton_NoProxy
        {
            get { return GetString("ProxySettings_ProxySettingRadioButton_NoProxy"); }
        }

        public static string ProxySettings_ProxySettingsLabel
        {
            get { return GetString("ProxySettings_ProxySettingsLabel"); }
        }

        public static string ProxySettings_RequirePasswordCheckBox
        {
            get { return GetString("ProxySettings_RequirePasswordCheckBox"); }
        }

        public static string ProxySettings_ServerLabel
        {
            get { return GetString("ProxySettings_ServerLabel"); }
        }

        public static string ProxySettings_UsernameLabel
        {
            get { return GetString("ProxySettings_UsernameLabel"); }
        }

        public static string SelectiveSync_CancelButton
        {
            get { return GetString("SelectiveSync_CancelButton"); }
        }

        public static string SelectiveSync_Change_Message
        {
            get { return GetString("SelectiveSync_Change_Message"); }
        }

        public static string SelectiveSync_Change_Title
        {
            get { return GetString("SelectiveSync_Change_Title"); }
        }

        public static string SelectiveSync_DescriptionLabel
        {
            get { return GetString("SelectiveSync_DescriptionLabel"); }
        }

        public static string SelectiveSync_HeaderLabel
        {
            get { return GetString("SelectiveSync_HeaderLabel"); }
        }

        public static string SelectiveSync_SaveButton
        {
            get { return GetString("SelectiveSync_SaveButton"); }
        }

        public static string SelectiveSync_Title
        {
            get { return GetString("SelectiveSync_Title"); }
        }

        public static string SetupWizard_BackButton
        {
            get { return GetString("SetupWizard_BackButton"); }
        }

        public static string SetupWizard_CancelButton
        {
            get { return GetString("SetupWizard_CancelButton"); }
        }

        public static string SetupWizard_FinishButton
        {
            get { return GetString("SetupWizard_FinishButton"); }
        }

        public static string SetupWizard_NextButton
        {
            get { return GetString("SetupWizard_NextButton"); }
        }

        public static string SetupWizard_Title
        {
            get { return GetString("SetupWizard_Title"); }
        }

        public static string Share_DescLabel
        {
            get { return GetString("Share_DescLabel"); }
        }

        public static string Share_GoToShareHyperLink
        {
            get { return GetString("Share_GoToShareHyperLink"); }
        }

        public static string Share_NotifyEmailLabel
        {
            get { return GetString("Share_NotifyEmailLabel"); }
        }

        public static string Share_RemoveShareButton
        {
            get { return GetString("Share_RemoveShareButton"); }
        }

        public static string Share_SaveShareButton
        {
            get { return GetString("Share_SaveShareButton"); }
        }

        public static string Share_SettingsExpander
        {
            get { return GetString("Share_SettingsExpander"); }
        }

        public static string Share_Title
        {
            get { return GetString("Share_Title"); }
        }

        public static string Share_UseAccessCounterCheckbox1
        {
            // Checkbox1 and Checkbox2 (912) are resolved as two separate texts. Nothing here joins
            // them, so any combination around another control happens in the caller.
            get { return GetString("Share_UseAccessCounterCheckbox1"); }
        }

        public static string Share_UseAccessCounterCheckbox2
        {
            get { return GetString("Share_UseAccessCounterCheckbox2"); }
        }

        public static string Share_UseAccessDeadlineCheckbox
        {
            get { return GetString("Share_UseAccessDeadlineCheckbox"); }
        }

        public static string Share_UseAllowUploadCheckbox
        {
            get { return GetString("Share_UseAllowUploadCheckbox"); }
        }

        public static string Share_UseHideContentCheckbox
        {
            get { return GetString("Share_UseHideContentCheckbox"); }
        }

        public static string Share_UseNotifyCheckbox
        {
            get { return GetString("Share_UseNotifyCheckbox"); }
        }

        public static string Share_UsePasswordCheckbox
        {
            get { return GetString("Share_UsePasswordCheckbox"); }
        }

        public static string SystrayTooltip
        {
            // On failure the tray tooltip itself would read "###", since this getter has no
            // separate fallback.
            get { return GetString("SystrayTooltip"); }
        }

        public static string Tour_BackButton
        {
            get { return GetString("Tour_BackButton"); }
        }

        public static string Tour_LeaveButton
        {
            get { return GetString("Tour_LeaveButton"); }
        }

        public static string Tour_NextButton
        {
            get { return GetString("Tour_NextButton"); }
        }

        public static string Tour_Step0_DescLabel
        {
            get { return GetString("Tour_Step0_DescLabel"); }
        }

        public static string Tour_Step0_HeaderLabel
        {
            get { return GetString("Tour_Step0_HeaderLabel"); }
        }

        public static string Tour_Step1_DescLabel
        {
            get { return GetString("Tour_Step1_DescLabel"); }
        }

        public static string Tour_Step1_HeaderLabel
        {
            get { return GetString("Tour_Step1_HeaderLabel"); }
        }

        public static string Tour_Step2_DescLabel
        {
            get { return GetString("Tour_Step2_DescLabel"); }
        }

        public static string Tour_Step2_HeaderLabel
        {
            get { return GetString("Tour_Step2_HeaderLabel"); }
        }

        public static string Tour_Step3_DescLabel
        {
            get { return GetString("Tour_Step3_DescLabel"); }
        }

        public static string Tour_Step3_HeaderLabel
        {
            get { return GetString("Tour_Step3_HeaderLabel"); }
        }

        public static string Tour_Title
        {
            get { return GetString("Tour_Title"); }
        }

        public static string TransferEventTypeText_LocalCreate
        {
            // The transfer texts cover Local and Remote crossed with Create, Delete, Move, Rename
            // and Update, for ten keys in total, each resolved on its own.
            get { return GetString("TransferEventTypeText_LocalCreate"); }
        }

        public static string TransferEventTypeText_LocalDelete
        {
            get { return GetString("TransferEventTypeText_LocalDelete"); }
        }

        public static string TransferEventTypeText_LocalMove
        {
            get { return GetString("TransferEventTypeText_LocalMove"); }
        }

        public static string TransferEventTypeText_LocalRename
        {
            get { return GetString("TransferEventTypeText_LocalRename"); }
        }

        public static string TransferEventTypeText_LocalUpdate
        {
            get { return GetString("TransferEventTypeText_LocalUpdate"); }
        }

        public static string TransferEventTypeText_RemoteCreate
        {
            get { return GetString("TransferEventTypeText_RemoteCreate"); }
        }

        public static string TransferEventTypeText_RemoteDelete
        {
            get { return GetString("TransferEventTypeText_RemoteDelete"); }
        }

        public static string TransferEventTypeText_RemoteMove
        {
            get { return GetString("TransferEventTypeText_RemoteMove"); }
        }

        public static string TransferEventTypeText_RemoteRename
        {
            get { return GetString("TransferEventTypeText_RemoteRename"); }
        }

        public static string TransferEventTypeText_RemoteUpdate
        {
            get { return GetString("TransferEventTypeText_RemoteUpdate"); }
        }

        public static string UpdateDialog_Message
        {
            // If this text contains %version%, it receives this assembly's own version from the
            // Version property, not any other version number.
            get { return GetString("UpdateDialog_Message"); }
        }

        public static string UpdateDialog_Title
        {
            get { return GetString("UpdateDialog_Title"); }
        }

        /// <summary>
        /// These sync event texts come in pairs: a short text under SyncEventType_ and a longer one
        /// under SyncEventTypeDescription_. Adding an event type needs both keys in the built-in
        /// set, or the caller sees "###".
        /// </summary>
        public static string SyncEventType_LocalProviderReadError
        {
            get { return GetString("SyncEventType_LocalProviderReadError"); }
        }

        public static string SyncEventType_LocalProviderFaildToNormalize
        {
            get { return GetString("SyncEventType_LocalProviderFaildToNormalize"); }
        }

        public static string SyncEventType_RemoteProviderDuplicateInRemoteMetaDataStore
        {
            get { return GetString("SyncEventType_RemoteProviderDuplicateInRemoteMetaDataStore"); }
        }

        public static string SyncEventType_RemoteProviderAccessDenied
        {
            get { return GetString("SyncEventType_RemoteProviderAccessDenied"); }
        }

        public static string SyncEventType_RemoteProviderLockedOnServer
        {
            get { return GetString("SyncEventType_RemoteProviderLockedOnServer"); }
        }

        public static string SyncEventType_UnknownError
        {
            get { return GetString("SyncEventType_UnknownError"); }
        }

        public static string SyncEventType_RemoteProviderUnknownError
        {
            get { return GetString("SyncEventType_RemoteProviderUnknownError"); }
        }

        public static string SyncEventType_LocalProviderUnknownError
        {
            get { return GetString("SyncEventType_LocalProviderUnknownError"); }
        }

        public static string SyncEventType_RemoteProviderCouldNotLoadLocalFile
        {
            get { return GetString("SyncEventType_RemoteProviderCouldNotLoadLocalFile"); }
        }

        public static string SyncEventTypeDescription_RemoteProviderCouldNotLoadLocalFile
        {
            // This description is declared among the short texts. Declaration order does not
            // matter, because pairing exists only in the key names.
            get { return GetString("SyncEventTypeDescription_RemoteProviderCouldNotLoadLocalFile"); }
        }

        public static string SyncEventType_None
        {
            // Even the None case performs a full lookup. A missing entry gives "###", not an empty
            // string.
            get { return GetString("SyncEventType_None"); }
        }

        public static string SyncEventTypeDescription_LocalProviderReadError
        {
            get { return GetString("SyncEventTypeDescription_LocalProviderReadError"); }
        }

        public static string SyncEventTypeDescription_LocalProviderFaildToNormalize
        {
            get { return GetString("SyncEventTypeDescription_LocalProviderFaildToNormalize"); }
        }

        public static string SyncEventTypeDescription_RemoteProviderDuplicateInRemoteMetaDataStore
        {
            get { return GetString("SyncEventTypeDescription_RemoteProviderDuplicateInRemoteMetaDataStore"); }
        }

        public static string SyncEventTypeDescription_RemoteProviderAccessDenied
        {
            get { return GetString("SyncEventTypeDescription_RemoteProviderAccessDenied"); }
        }

        public static string SyncEventTypeDescription_RemoteProviderLockedOnServer
        {
            get { return GetString("SyncEventTypeDescription_RemoteProviderLockedOnServer"); }
        }

        public static string SyncEventTypeDescription_UnknownError
        {
            get { return GetString("SyncEventTypeDescription_UnknownError"); }
        }

        public static string SyncEventTypeDescription_RemoteProviderUnknownError
        {
            get { return GetString("SyncEventTypeDescription_RemoteProviderUnknownError"); }
        }

        public static string SyncEventTypeDescription_LocalProviderUnknownError
        {
            get { return GetString("SyncEventTypeDescription_LocalProviderUnknownError"); }
        }

        public static string SyncEventTypeDescription_None
        {
            get { return GetString("SyncEventTypeDescription_None"); }
        }

        public static string SyncEventType_ExcludedDueToPolicy_FileSize
        {
            // The file-size exclusion texts are one more short/description pair with their own
            // keys.
            get { return GetString("SyncEventType_ExcludedDueToPolicy_FileSize"); }
        }

        public static string SyncEventTypeDescription_ExcludedDueToPolicy_FileSize
        {
            get { return GetString("SyncEventTypeDescription_ExcludedDueToPolicy_FileSize"); }
        }

        public static string ActivityLog_Title
        {
            get { return GetString("ActivityLog_Title"); }
        }

        public static string ActivityLog_CloseButton
        {
            get { return GetString("ActivityLog_CloseButton"); }
        }

        public static string ActivityLogFailed_DescLabel
        {
            get { return GetString("ActivityLogFailed_DescLabel"); }
        }

        public static string ActivityLogHistory_DescLabel
        {
            get { return GetString("ActivityLogHistory_DescLabel"); }
        }

        public static string ActivityLogFailed_TabHeader_Reason
        {
            get { return GetString("ActivityLogFailed_TabHeader_Reason"); }
        }

        public static string ActivityLogFailed_TabHeader_Directory
        {
            get { return GetString("ActivityLogFailed_TabHeader_Directory"); }
        }

        public static string ActivityLogFailed_TabHeader_FileName
        {
            // The failed-log column key ends in FileName, while the history column (1232) ends in
            // Filename. Because lookup is case-sensitive by default, these are two different
            // entries.
            get { return GetString("ActivityLogFailed_TabHeader_FileName"); }
        }

        public static string ActivityLogFailed_TabHeader_Time
        {
            get { return GetString("ActivityLogFailed_TabHeader_Time"); }
        }

        public static string ActivityLogHistory_TabHeader_Type
        {
            get { return GetString("ActivityLogHistory_TabHeader_Type"); }
        }

        public static string ActivityLogHistory_TabHeader_Directory
        {
            get { return GetString("ActivityLogHistory_TabHeader_Directory"); }
        }

        public static string ActivityLogHistory_TabHeader_Filename
        {
            get { return GetString("ActivityLogHistory_TabHeader_Filename"); }
        }

        public static string ActivityLogHistory_TabHeader_Time
        {
            get { return GetString("ActivityLogHistory_TabHeader_Time"); }
        }

        public static string WizardStepSelectiveSync_NoSyncRadioButton
        {
            get { return GetString("WizardStepSelectiveSync_NoSyncRadioButton"); }
        }

        public static string WizardStepSelectiveSync_SelectiveSyncRadioButton
        {
            get { return GetString("WizardStepSelectiveSync_SelectiveSyncRadioButton"); }
        }

        public static string WizardStepSelectiveSync_SyncAllRadioButton
        {
            get { return GetString("WizardStepSelectiveSync_SyncAllRadioButton"); }
        }

        public static string WizardStepSelectiveSync_DescLabel_Common
        {
            // The Common and Home variants of the selective sync labels are separate keys. The
            // caller chooses which one to read.
            get { return GetString("WizardStepSelectiveSync_DescLabel_Common"); }
        }

        public static string WizardStepSelectiveSync_DescLabel_Home
        {
            get { return GetString("WizardStepSelectiveSync_DescLabel_Home"); }
        }

        public static string WizardStepSelectiveSync_HeaderLabel_Common
        {
            get { return GetString("WizardStepSelectiveSync_HeaderLabel_Common"); }
        }

        public static string WizardStepSelectiveSync_HeaderLabel_Home
        {
            get { return GetString("WizardStepSelectiveSync_HeaderLabel_Home"); }
        }

        public static string WizardStepSummary_DescLabel
        {
            get { return GetString("WizardStepSummary_DescLabel"); }
        }

        public static string WizardStepSummary_HeaderLabel
        {
            get { return GetString("WizardStepSummary_HeaderLabel"); }
        }

        public static string WizardStepSyncFolderLocation_HeaderLabel
        {
            get { return GetString("WizardStepSyncFolderLocation_HeaderLabel"); }
        }

        public static string WizardStepSyncFolderLocation_DescLabel
        {
            get { return GetString("WizardStepSyncFolderLocation_DescLabel"); }
        }

        public static string WizardStepSyncFolderLocation_BrowseButton
        {
            get { return GetString("WizardStepSyncFolderLocation_BrowseButton"); }
        }

        public static string WizardStepSyncFolderLocation_LocationLabel
        {
            get { return GetString("WizardStepSyncFolderLocation_LocationLabel"); }
        }

        /// <summary>
        /// The inline error texts for the folder location step resolve like every other string, so
        /// branding can override them.
        /// </summary>
        public static string WizardStepSyncFolderLocationViewModel_InlineErrorMsg_LocationNotSet
        {
            get { return GetString("WizardStepSyncFolderLocationViewModel_InlineErrorMsg_LocationNotSet"); }
        }

        public static string WizardStepSyncFolderLocationViewModel_InlineErrorMsg_PathDoesNotExsist
        {
            get { return GetString("WizardStepSyncFolderLocationViewModel_InlineErrorMsg_PathDoesNotExsist"); }
        }

        public static string WizardStepSyncFolderLocationViewModel_InlineErrorMsg_DriveTypeNotFixed
        {
            // This is the wizard's inline text for a non-fixed drive. The account settings message
            // for the same condition comes from ErrorMsg_General_DriveTypeNotFixed_Message.
            get { return GetString("WizardStepSyncFolderLocationViewModel_InlineErrorMsg_DriveTypeNotFixed"); }
        }

        public static string SyncEventTypeDescription_InvalidCharacters
        {
            // This description is declared before its short form at 1351. Both keys must exist,
            // and order has no effect.
            get { return GetString("SyncEventTypeDescription_InvalidCharacters"); }
        }

        public static string SyncEventTypeDescription_MaximumFileSizeExceeded
        {
            get { return GetString("SyncEventTypeDescription_MaximumFileSizeExceeded"); }
        }

        public static string SyncEventTypeDescription_FileSystemPathLengthExceeded
        {
            get { return GetString("SyncEventTypeDescription_FileSystemPathLengthExceeded"); }
        }

        public static string SyncEventType_FileSystemPathLengthExceeded
        {
            // This short text pairs with the description at 1336, which is read under
            // SyncEventTypeDescription_FileSystemPathLengthExceeded.
            get { return GetString("SyncEventType_FileSystemPathLengthExceeded"); }
        }

        public static string SyncEventType_MaximumFileSizeExceeded
        {
            get { return GetString("SyncEventType_MaximumFileSizeExceeded"); }
        }

        public static string SyncEventType_InvalidCharacters
        {
            get { return GetString("SyncEventType_InvalidCharacters"); }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Returns the branding object under this key. GetObject returns null for an absent key,
        /// and the cast passes null through. An entry of another type throws InvalidCastException,
        /// and nothing here catches it. Images are never taken from the built-in fallback set.
        /// </summary>
        private static Image GetImage(string name)
        {
            // Each call goes through GetBrandingResourceManager, so the first image read may build
            // the branding manager. Unlike a text lookup, any exception from resolving the
            // branding assembly escapes straight to the property's caller.
            return (Image)GetBrandingResourceManager().GetObject(name);
        }

        /// <summary>
        /// Same rules as GetImage, with a cast to Icon. No fallback set is consulted, so every icon
        /// must exist in branding.
        /// </summary>
        private static Icon GetIcon(string name)
        {
            // No try block surrounds this call either. A failure to build the branding manager, or
            // a missing resource set, reaches the code that read the icon property.
            return (Icon)GetBrandingResourceManager().GetObject(name);
        }

        /// <summary>
        /// Unlike GetImage and GetIcon, this never touches a ResourceManager. It needs only the
        /// branding assembly's simple name.
        /// </summary>
        private static Uri GetIconUri(string resource)
        {
            // Caches the assembly name after the first resolution. The field is not volatile and
            // not locked. A race only repeats the lookup, which yields the same name.
            if (m_BrandingAssemblyName == null)
            {
                // Uses the same branding assembly as GetBrandingResourceManager, so the pack URIs
                // and the images refer to one assembly.
                m_BrandingAssemblyName = ConfigurationHelper.GetBrandingResourceAssembly(null).GetName().Name;
            }
            return new Uri(string.Format("pack://application:,,,/{0};Component/Resources/{1}.ico", m_BrandingAssemblyName, resource));
        }

        /// <summary>
        /// Looks up a text and expands its placeholders. This never throws. Any failure, including
        /// a key missing from both resource sets, is logged and returns "###" instead. A visible
        /// marker in the UI therefore means the lookup or a substitution threw.
        /// </summary>
        private static string GetString(string name)
        {
            // Starts as null. Either the try or the catch assigns it before the return.
            string str = null;

            try
            {
                // GetPhrase returns null when neither set has the key. The first Replace on null
                // then throws and ends in the "###" branch. Keep the Replace calls inside the try
                // so a missing key cannot escape to UI code.
                str = GetPhrase(name);
                // Substitutions run in this order. Each pass works on the output of the previous
                // passes. Text inserted by an earlier pass is scanned again by every later pass.
                // For example, a home folder name containing "%year%" would itself get the year.
                // Reordering these lines can change the output for such values.
                str = str.Replace("%homesyncfoldername%", GetPhrase("SyncFolderName_Home"));
                // The inserted phrases come raw from GetPhrase, so their own placeholders are
                // expanded only by the passes still to come. If SyncFolderName_Team contains
                // "%productname%", that token is replaced later on. If it contains
                // "%homesyncfoldername%", it stays literal, because that pass has already run.
                str = str.Replace("%teamsyncfoldername%", GetPhrase("SyncFolderName_Team"));
                // Product_Home and Product_Team are read through GetPhrase too, so they follow the
                // same branding-then-built-in rule. Either one can come from a different set than
                // the main text.
                str = str.Replace("%producthome%", GetPhrase("Product_Home"));
                // String.Replace matches ordinally and case-sensitively. A token written as
                // "%ProductTeam%" in a resource is left as is.
                str = str.Replace("%productteam%", GetPhrase("Product_Team"));
                // The ConfigurationHelper values go through the same rule. A null value deletes
                // the placeholder rather than failing the whole lookup.
                str = str.Replace("%companyname%", ConfigurationHelper.CompanyName);
                // ConfigurationHelper.FullProductName is read anew on each call, so a changed
                // configuration value appears on the next read of any text.
                str = str.Replace("%fullproductname%", ConfigurationHelper.FullProductName);
                // This runs after "%fullproductname%" has been replaced. The two tokens differ
                // before "productname%", so neither pass consumes the other's placeholder.
                str = str.Replace("%productname%", ConfigurationHelper.ProductName);
                str = str.Replace("%copyrightholder%", ConfigurationHelper.CopyrightHolder);
                // The year comes from the local clock on every call, so no year is cached. A
                // string read across New Year changes on the next access.
                str = str.Replace("%year%", DateTime.Now.Year.ToString());
                // Version caches its string after first use, so this pass costs only a field read
                // after the first text lookup.
                str = str.Replace("%version%", Version);
                str = str.Replace("%copyrightholder%", ConfigurationHelper.CopyrightHolder);
                // This is the final pass. A %website% token that arrived inside any earlier
                // inserted value is therefore also replaced here.
                str = str.Replace("%website%", ConfigurationHelper.Website);
            }
            catch (Exception ex)
            {
                // The logger receives the exception object alone, with no key. The key is not in
                // the log entry.
                logger.Error(ex);
                // The marker is a normal string. A caller cannot tell it apart from a resource
                // whose real text is "###".
                str = "###";
            }

            // Returns either the fully substituted text or the marker. A null never leaves this
            // method, because a null phrase fails inside the try.
            return str;
        }

        /// <summary>
        /// Resolves a raw, unsubstituted text. The branding set wins. An empty string there counts
        /// as absent, so branding cannot blank out a default text. Both lookups use the current UI
        /// culture through ResourceManager's usual culture fallback. The result is null when
        /// neither set has the key.
        /// </summary>
        private static string GetPhrase(string name)
        {
            // Starts empty, so if the branding check below were false, IsNullOrEmpty would hold
            // and the built-in set would be consulted.
            string str = string.Empty;

            
            // After the first call the manager is cached and this check is always true. If
            // creating it throws, for example because the branding assembly cannot be resolved,
            // the exception propagates to GetString. There it becomes "###".
            if (GetBrandingResourceManager() != null)
            {
                // ResourceManager.GetString returns null for a key that is not in the set. It
                // throws MissingManifestResourceException when no resources exist under the base
                // name at all. That exception is handled by the caller's catch, not here.
                str = GetBrandingResourceManager().GetString(name);
            }

            // Null and empty both trigger the fallback to the built-in texts.
            if (string.IsNullOrEmpty(str))
            {
                // Returns null when the built-in set lacks the key too. An empty built-in entry
                // comes back as "", which GetString then substitutes normally, giving "" rather
                // than "###".
                str = GetApplicationResourceManager().GetString(name);
            }
           
            // The value is returned unsubstituted. Only GetString expands placeholders, and
            // GetPhrase's own callers in GetString rely on that raw form.
            return str;
        }

        /// <summary>
        /// Lazily creates the branding manager. There is no lock. Two threads can both see null and
        /// each build a manager, and the last assignment wins. Both instances read the same
        /// assembly and base name, so callers see equivalent results. The field is volatile so a
        /// thread sees the fully built instance.
        /// </summary>
        private static ResourceManager GetBrandingResourceManager()
        {
            // Check-then-create without a lock. The volatile read here observes a manager
            // published by another thread.
            if (m_BrandingResourceManager == null)
            {
               // Called with null, as GetIconUri does, so both resolve the branding assembly the
               // same way. If this threw, or returned null and GetName then threw, the field stays
               // null and the next call tries again.
               Assembly branding = ConfigurationHelper.GetBrandingResourceAssembly(null);
               // The base name is derived from the branding assembly's simple name. For example,
               // an assembly named "Brand.X" gives "Mellera.Brand.X.Resource". The embedded
               // resources must use exactly that root namespace, or every lookup in this set
               // fails.
               m_BrandingResourceManager = new ResourceManager(string.Format("Mellera.{0}.Resource", branding.GetName().Name), branding);
            }

            // Once set, the same manager is returned for the rest of the process. A later change
            // to the branding configuration is not picked up.
            return m_BrandingResourceManager;
        }

        /// <summary>
        /// Lazily creates the built-in fallback manager, with the same unlocked pattern and the
        /// same reasoning as the branding manager. The base name is fixed and must match the
        /// embedded resource of the assembly that defines Resource.
        /// </summary>
        private static ResourceManager GetApplicationResourceManager()
        {
            // Reached only from GetPhrase's fallback path. Image and icon lookups never create
            // this manager.
            if (m_ApplicationResourceManager == null)
            {
                // Creating a ResourceManager does not yet read any resources. A wrong base name
                // surfaces as MissingManifestResourceException on the first GetString, which
                // GetString turns into "###".
                m_ApplicationResourceManager = new ResourceManager("Mellera.Sync.BaseResources.Resources.Resource", typeof(Resource).Assembly);
            }

            // Returns the cached instance on every call after the first.
            return m_ApplicationResourceManager;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Computed once on first read and reused. A race at most computes the same string twice.
        /// </summary>
        private static string m_Version = null;
        /// <summary>
        /// Public, and also used by GetString for the %version% placeholder, so the version shown
        /// in texts and the value of this property are the same string.
        /// </summary>
        public static string Version
        {
            get
            {
                // The field is neither volatile nor locked. Concurrent first reads may each
                // compute the value, and all of them store an equal string.
                if (m_Version == null)
                {
                    m_Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                // After the first read this returns the cached string without reflection.
                return m_Version;
            }
        }

        #endregion
        private static Resource _myres = new Resource();
    }
}
