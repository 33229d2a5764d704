/*
 * Loads up to 100 transfer events from the transfer event DAO and exposes them as a bindable list.
 * LoadViewModelDataAsync awaits the DAO, copies the result with ToList and assigns it through
 * HistoryItems, whose setter raises the change notification so bound views refresh.
 */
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
    /// The "History" tab of the activity log: the latest transfers, newest first.
    /// </summary>
    public class HistoryViewModel : ViewModelBase
    {
        /// <summary>
        /// How many transfers the tab shows.
        /// </summary>
        private const int HistoryItemCount = 100;

        private readonly ITransferEventDao m_TransferEventDao;
        /// <summary>
        /// Starts as an empty list, so a view bound before the first load sees no items rather than
        /// null.
        /// </summary>
        private IEnumerable<ITransferEventItem> m_HistoryItems = new List<ITransferEventItem>();

        public IEnumerable<ITransferEventItem> HistoryItems
        {
            get { return m_HistoryItems; }
            set
            {
                m_HistoryItems = value;
                RaisePropertyChanged(() => HistoryItems);
            }
        }

        public HistoryViewModel()
        {
            // This constructor leaves the DAO null, so outside the designer it throws at once
            // instead of failing later in LoadViewModelDataAsync.
            if (!this.IsInDesignTime()) throw new ArgumentException("Design time ctor used out of design time.");
        }

        public HistoryViewModel(ITransferEventDao transferEventDao)
        {
            m_TransferEventDao = transferEventDao ?? throw new ArgumentNullException(nameof(transferEventDao));
        }

        public async Task LoadViewModelDataAsync(CancellationToken cancellationToken)
        {
            // ToList runs the query once, so the view enumerates a fixed list. If the DAO call
            // throws or is cancelled, HistoryItems keeps its previous value.
            HistoryItems = (await m_TransferEventDao.GetAll(HistoryItemCount, cancellationToken)).ToList();
        }
    }
}
