using System;
using System.ServiceModel;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;

namespace Mellera.Sync.UI.Utils
{
    /// <summary>
    /// What the Explorer extension calls over WCF: a share request becomes a ShareMessage, which
    /// App answers with the share dialog. One instance serves every call.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ExternalMessageService : IExternalMessageService
    {
        private readonly IMessageBus m_MessageBus;

        public ExternalMessageService(IMessageBus messageBus)
        {
            m_MessageBus = messageBus ?? throw new ArgumentNullException(nameof(messageBus));
        }

        public void Share(string localPath)
        {
            m_MessageBus.OnShare.Publish(new ShareMessage(localPath));
        }
    }
}
