/*
 * Loads the folders under one root folder as checkable entries, so the user can pick which ones to
 * exclude from sync, and offers one command that checks or clears them all. LoadViewModelData
 * fetches the directory list through the internal client service, converts it with
 * ExcludeFolderAssembler, marking the already excluded names, and replaces ExcludedFolders.
 * Replacing the list raises PropertyChanged, which in turn makes CheckAllCommand raise
 * CanExecuteChanged. A load reports its progress through the Working, Error and WorkCompleted
 * notifications.
 */
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.UI.Assemblers;
using Mellera.Sync.UI.Models;
using Mellera.Sync.UI.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Mellera.Api4.Wrapper.Services;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Entities;

namespace Mellera.Sync.UI.ViewModels
{
    public class ExcludeFoldersViewModel : ViewModelBase
    {
        #region Services
        private readonly IInternalClientService m_InternalClientService;
        private readonly ISettingsService m_SettingsService;
        #endregion

        #region Fields
        /// <summary>
        /// Starts empty rather than null so the check-all helpers work before any data loads.
        /// </summary>
        private IEnumerable<ExcludeFolder> m_ExcludedFolders = new List<ExcludeFolder>();
        #endregion

        #region Bindings
        public IEnumerable<ExcludeFolder> ExcludedFolders
        {
            get { return m_ExcludedFolders; }
            set
            {
                m_ExcludedFolders = value;
                RaisePropertyChanged(() => ExcludedFolders);
            }
        }

        #endregion

        #region Commands

        public ICommand CheckAll { get; set; }

        #endregion

        #region Constructors

        public ExcludeFoldersViewModel()
        {
            if (!this.IsInDesignTime()) throw new ArgumentException("Design time ctor used out of design time.");

            LoadDesignTimeData();
        }

        public ExcludeFoldersViewModel(ISyncFolderDao syncFolderDao, IInternalClientService internalClientService, ISettingsService settingsService)
        {
            // Both services are required, and a null one throws before CheckAll is created.
            m_InternalClientService = internalClientService?? throw new ArgumentNullException("internalClientService");
            m_SettingsService = settingsService ?? throw new ArgumentNullException("settingsService");

            CheckAll = new CheckAllCommand(this);
        }
        #endregion

        #region Data Loaders

        /// <summary>
        /// With a null root folder nothing is loaded and the current list stays. excludedFolders
        /// marks entries that start checked.
        /// </summary>
        internal async Task LoadViewModelData(RootFolder rootFolder, IEnumerable<string> excludedFolders = null)
        {
            try
            {
                // Working is raised even when rootFolder is null, so WorkCompleted in the finally
                // always has a matching start.
                OnViewModelWorking();

                if (rootFolder != null)
                {
                    // The list is requested by the root folder's Id, so the entries cover only
                    // that root.
                    var folderEntities = await m_InternalClientService.GetDirectoryListAsync(rootFolder.Id);
                    IEnumerable<ExcludeFolder> list = await Task.FromResult(ExcludeFolderAssembler.Convert(folderEntities, excludedFolders));
                    // Assigning the whole list raises PropertyChanged; changes to items inside it
                    // do not.
                    ExcludedFolders = list;
                }
            }
            catch (Exception ex)
            {
                OnViewModelError(ex);
            }
            finally
            {
                // Runs after a success, a thrown error or a skipped null root alike, so the view's
                // busy state is always cleared.
                OnViewModelWorkCompleted();
            }
        }
        #endregion

        /// <summary>
        /// Maps isTeam to the root folder type: true picks Common and false picks Files; for
        /// example, isTeam false returns the one root folder whose type is Files.
        /// </summary>
        private async Task<RootFolder> GetRootFolder(bool isTeam)
        {
            var type = isTeam? RootFolderType.Common: RootFolderType.Files;
            RootFolder[] rootFolders = (await m_SettingsService.GetRootFoldersAsync()).ToArray();
            // Single throws when there is no root folder of the type, or more than one.
            return rootFolders.Single((f) => f.RootFolderType == type);
        }

        #region Design time

        private void LoadDesignTimeData()
        {
        }
        #endregion

        /// <summary>
        /// Sets IsChecked on every current entry; on the initial empty list it does nothing.
        /// </summary>
        public void CheckAllImplementation()
        {
            // ToList copies the sequence so ForEach can be used; the IsChecked changes apply to
            // the existing items.
            ExcludedFolders.ToList().ForEach(e => e.IsChecked = true);
        }

        public void UncheckAllImplementation()
        {
            ExcludedFolders.ToList().ForEach(e => e.IsChecked = false);
        }

        #region Command Definitions

        /// <summary>
        /// One command serves both directions, and the bound parameter chooses between checking and
        /// clearing.
        /// </summary>
        private class CheckAllCommand : ICommand
        {
            private readonly ExcludeFoldersViewModel m_ViewModel;

            public CheckAllCommand(ExcludeFoldersViewModel viewModel)
            {
                m_ViewModel = viewModel;
                // Each property change of the view model, such as a new ExcludedFolders list,
                // re-raises CanExecuteChanged so bound controls query CanExecute again.
                m_ViewModel.PropertyChanged +=
                (s, e) =>
                {
                    if (CanExecuteChanged != null)
                    {
                        CanExecuteChanged(this, EventArgs.Empty);
                    }
                };
            }

            public bool CanExecute(object parameter)
            {
                return m_ViewModel != null;
            }

            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// Convert.ToBoolean turns a null parameter into false, so a null parameter checks
            /// every item.
            /// </summary>
            public void Execute(object parameter)
            {
                // The parameter reflects the current check state: true clears every item, false
                // checks every item.
                if (Convert.ToBoolean(parameter))
                {
                    m_ViewModel.UncheckAllImplementation();
                }
                else
                {
                    m_ViewModel.CheckAllImplementation();
                }
            }
        }

        #endregion
    }
}
