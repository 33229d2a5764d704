using System;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.Helpers;

namespace Mellera.Sync.Common.Utils
{
    /// <summary>
    /// The identity client this program signs in as: the brand's identity address and secret, and
    /// the client id of the sign-in flow in use (code flow by default, or the resource-owner
    /// password flow that the migration of old settings uses).
    /// </summary>
    public class Client : IClient
    {
        private const string CodeFlowClientId = "winsync";
        private const string ResourceOwnerClientId = "winsync.resourceowner";
        private const string ClientScope = "api4 openid api4.settings offline_access";

        private Client()
        {
            Address = new Uri(ConfigurationHelper.Hostname);
            Secret = ConfigurationHelper.ClientSecret.ToString();
            Scope = ClientScope;
            Id = CodeFlowClientId;
        }

        public Uri Address { get; private set; }
        public string Id { get; private set; }
        public string Secret { get; private set; }
        public string Scope { get; private set; }

        public static Client GetClient()
        {
            return new Client();
        }

        public void SetClientToResourceId()
        {
            Id = ResourceOwnerClientId;
        }

        public void SetClietnToCodeFlow()
        {
            Id = CodeFlowClientId;
        }
    }
}
