/*
 * A WCF service contract with one one-way-style call that passes a local path to share.
 */
using System.ServiceModel;

namespace Mellera.Sync.Common.Entities
{
    [ServiceContract]
    public interface IExternalMessageService
    {
        [OperationContract]
        void Share(string localPath);
    }
}
