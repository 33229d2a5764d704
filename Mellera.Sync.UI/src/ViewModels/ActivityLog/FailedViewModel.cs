using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.UI.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Sync.UI.ViewModels.ActivityLog
{
    /// <summary>
    /// The "Failed" tab of the activity log: the sync events stored for items that could not be
    /// synced.
    /// </summary>
    public class FailedViewModel : ViewModelBase
    {
        private readonly ISyncEventDao m_SyncEventDao;
        private IEnumerable<ISyncEventItem> m_FailedItems = new List<ISyncEventItem>();

        public IEnumerable<ISyncEventItem> FailedItems
        {
            get { return m_FailedItems; }
            set
            {
                m_FailedItems = value;
                RaisePropertyChanged(() => FailedItems);
            }
        }

        public FailedViewModel()
        {
            if (!this.IsInDesignTime()) throw new ArgumentException("Design time ctor used out of design time.");
        }

        public FailedViewModel(ISyncEventDao syncEventDao)
        {
            m_SyncEventDao = syncEventDao ?? throw new ArgumentNullException(nameof(syncEventDao));
        }

        /// <summary>
        /// Errors reach the caller, which reports them for both tabs.
        /// </summary>
        public async Task LoadViewModelDataAsync(CancellationToken cancellationToken)
        {
            FailedItems = (await m_SyncEventDao.GetAll(cancellationToken: cancellationToken)).ToList();
        }
    }
}
