/*
 * After Start, handles the bus's transfer events on a pool fiber of its own. Each message becomes
 * a transfer event item that is saved through the DAO, and the handler blocks until the save ends.
 * A failure is logged and the next message is still handled. Dispose disposes the fiber.
 */
using System;
using System.Reflection;
using log4net;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Retlang.Fibers;

namespace Mellera.Sync.UI.Utils
{
    /// <summary>
    /// Stores every transfer the sync reports, which the activity log's history shows.
    /// </summary>
    public class TransferEventWatcher : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IMessageBus m_MessageBus;
        private readonly ITransferEventDao m_TransferEventDao;
        private IFiber m_Fiber;

        public TransferEventWatcher(IMessageBus messageBus, ITransferEventDao transferEventDao)
        {
            m_MessageBus = messageBus ?? throw new ArgumentNullException(nameof(messageBus));
            m_TransferEventDao = transferEventDao ?? throw new ArgumentNullException(nameof(transferEventDao));
        }

        public void Start()
        {
            // Each Start makes a new fiber, and the subscription below delivers messages on it.
            m_Fiber = new PoolFiber();
            m_Fiber.Start();
            m_MessageBus.OnSyncTransferEvent.Subscribe(m_Fiber, OnSyncTransferEvent);
        }

        /// <summary>
        /// The fiber runs one message at a time, so the saves keep the order of the transfers.
        /// </summary>
        private void OnSyncTransferEvent(SyncTransferEventMessage message)
        {
            try
            {
                // The message's type is mapped by name onto the common enum, so a name that is
                // missing there throws and that event is only logged.
                var type = (Common.Entities.TransferEventType)Enum.Parse(typeof(Common.Entities.TransferEventType), message.Type.ToString());
                // Waiting on the save keeps the fiber busy until the save ends, which holds back
                // the next message.
                m_TransferEventDao.Save(new TransferEvent(message.FullPath, message.Time, type)).Wait();
            }
            catch (Exception ex)
            {
                Logger.Error("Could not store transfer event.", ex);
            }
        }

        public void Dispose()
        {
            m_Fiber?.Dispose();
        }

        private class TransferEvent : ITransferEventItem
        {
            public TransferEvent(string fullPath, DateTime time, Common.Entities.TransferEventType type)
            {
                FullPath = fullPath;
                Time = time;
                Type = type;
            }

            /// <summary>
            /// Id is left at 0; the constructor fills only path, time and type.
            /// </summary>
            public int Id { get; private set; }
            public string FullPath { get; private set; }
            public DateTime Time { get; private set; }
            public Common.Entities.TransferEventType Type { get; private set; }
        }
    }
}
