/*
 * One wizard step serves both the home folder and the team folder, chosen by IsCommon, which must
 * be set before LoadViewModelData runs. Loading fetches that root folder from the settings service
 * and passes it, with the exclusions already stored in the wizard context, to the folder tree.
 * ShouldBeShownAsync depends on the root folder loaded there. NextStepImplementation writes the
 * chosen exclusions back into the same context. The three Is* booleans mirror Mode so each radio
 * button binds to one of them.
 */
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Extensions;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.UI.Assemblers;
using Mellera.Sync.UI.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Mellera.Sync.UI.ViewModels.SetupWizard
{
    /// <summary>
    /// Wizard steps for the home folder and, with IsCommon, the team folder: sync everything, only
    /// the folders left checked in the tree, or (team only) nothing.
    /// </summary>
    public class SelectiveSyncViewModel : ViewModelBase, IWizardStepViewModel
    {
        public enum SelectiveSyncMode
        {
            SyncAll,
            Selective,
            DoNotSync
        }

        private readonly ISettingsService m_SettingsService;
        /// <summary>
        /// Defaults to SyncAll, the first enum member, until the view changes it.
        /// </summary>
        private SelectiveSyncMode m_Mode;
        /// <summary>
        /// Null until LoadViewModelData has run, or when the settings service returns no folder.
        /// ShouldBeShownAsync and DoSyncCommon both test it.
        /// </summary>
        private RootFolder m_RootFolder;

        public IWizardContextObject ContextObject { get; private set; }

        public ExcludeFoldersViewModel ExcludeFoldersViewModel { get; private set; }

        public bool IsCommon { get; set; }

        public SelectiveSyncMode Mode
        {
            get { return m_Mode; }
            set
            {
                m_Mode = value;
                RaisePropertyChanged(() => Mode);
                RaisePropertyChanged(() => IsSyncAll);
                RaisePropertyChanged(() => IsSelective);
                RaisePropertyChanged(() => IsDoNotSync);
            }
        }

        public bool IsSyncAll
        {
            get { return m_Mode == SelectiveSyncMode.SyncAll; }
            // A false value is ignored, so unchecking a button does nothing. Only the newly
            // checked button sets Mode, and the other two read false through the notifications.
            set { if (value) Mode = SelectiveSyncMode.SyncAll; }
        }

        public bool IsSelective
        {
            get { return m_Mode == SelectiveSyncMode.Selective; }
            set { if (value) Mode = SelectiveSyncMode.Selective; }
        }

        public bool IsDoNotSync
        {
            get { return m_Mode == SelectiveSyncMode.DoNotSync; }
            set { if (value) Mode = SelectiveSyncMode.DoNotSync; }
        }

        public SelectiveSyncViewModel()
        {
            if (!this.IsInDesignTime()) { throw new ArgumentException("Design time ctor used out of design time."); }

            this.ExcludeFoldersViewModel = new ExcludeFoldersViewModel();
        }

        public SelectiveSyncViewModel(ExcludeFoldersViewModel excludeFoldersViewModel, ISettingsService settingsService)
        {
            this.ExcludeFoldersViewModel = excludeFoldersViewModel ?? throw new ArgumentNullException(nameof(excludeFoldersViewModel));
            m_SettingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        /// <summary>
        /// Loads the server's folder tree with the folders excluded so far unchecked.
        /// </summary>
        public async Task LoadViewModelData(IWizardContextObject wizardContextObject)
        {
            this.ContextObject = wizardContextObject;

            // IsCommon picks both the root folder fetched here and the exclusion list read on the
            // next line, so the two always belong to the same folder.
            m_RootFolder = IsCommon ? await m_SettingsService.GetCommonRootFolder() : await m_SettingsService.GetHomeRootFolder();
            var excludedFolders = IsCommon ? ContextObject.CommonExcludeFolders : ContextObject.HomeExcludeFolders;

            await this.ExcludeFoldersViewModel.LoadViewModelData(m_RootFolder, excludedFolders);
        }

        /// <summary>
        /// The team step is skipped for an account without a team folder.
        /// </summary>
        public Task<bool> ShouldBeShownAsync()
        {
            // Before LoadViewModelData has run, m_RootFolder is null and this returns false.
            return Task.FromResult(m_RootFolder != null);
        }

        public bool IsFormDataValid()
        {
            return true;
        }

        public Task NextStepImplementation()
        {
            // Exclusions are kept only in Selective mode. SyncAll and DoNotSync store an empty
            // list, so folders unchecked earlier in the tree are dropped.
            IEnumerable<string> excludedFolders = m_Mode == SelectiveSyncMode.Selective
                ? ExcludeFolderAssembler.Convert(this.ExcludeFoldersViewModel.ExcludedFolders)
                : new List<string>();

            if (IsCommon)
            {
                ContextObject.CommonExcludeFolders = excludedFolders;
                // For example, SyncAll with a team root gives true, and DoNotSync or a missing
                // root gives false.
                ContextObject.DoSyncCommon = m_RootFolder != null && m_Mode != SelectiveSyncMode.DoNotSync;
            }
            else
            {
                // The home step sets no sync flag, so choosing DoNotSync here only stores an empty
                // exclusion list.
                ContextObject.HomeExcludeFolders = excludedFolders;
            }

            return Task.FromResult(0);
        }
    }
}
