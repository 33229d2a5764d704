/*
 * Runs ApplicationHelper's settings accessors against a freshly built settings database, and also
 * covers the Explorer extension's registry values, the database-backed token store, the user name
 * recorded by UsersServiceWrapper and Subscription expiry arithmetic. Each fact gets a new
 * instance, so the constructor deletes the settings file and re-registers the DAOs through
 * SettingsDatabase.Reset, then rebuilds the schema. Getters are checked first against their
 * defaults, then against what the matching setters wrote. The registry facts write under the
 * current user hive and read the keys back directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Dto;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Extensions;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.Common.Utils;
using Microsoft.Win32;
using Xunit;
using static Mellera.Sync.Tests.Common.SettingsDatabase;

namespace Mellera.Sync.Tests.Common
{
    /// <summary>
    /// xUnit runs classes of one collection one after another, so no other class's Reset can delete
    /// setting.db or dispose the static Container while these facts use them.
    /// </summary>
    [Collection(SettingsDatabase.Name)]
    public class ApplicationHelperTests
    {
        /// <summary>
        /// Reset comes first so that UpdateDatabase builds the schema in a new, empty file; every
        /// fact therefore starts from default settings.
        /// </summary>
        public ApplicationHelperTests()
        {
            Reset();
            DatabaseHelper.UpdateDatabase();
        }

        [Fact]
        public void SettingsRoundTripAndGoWithDeleteApplicationSettings()
        {
            // A fresh database has no setting rows, so these are the fallbacks: an empty license
            // id, notifications on, an upload limit of 0 and no hostname.
            Assert.Equal(Guid.Empty, ApplicationHelper.GetLicenseId());
            Assert.True(ApplicationHelper.GetShowNotifications());
            Assert.Equal(0, ApplicationHelper.GetUploadLimit());
            Assert.Null(ApplicationHelper.GetHostname());

            var id = Guid.NewGuid();
            ApplicationHelper.SetLicenseId(id);
            ApplicationHelper.SetShowNotifications(false);
            ApplicationHelper.SetDownloadLimit(250);
            ApplicationHelper.SetHostname("https://api.example/");
            ApplicationHelper.SetTemporaryPassword("pw");
            Assert.Equal(id, ApplicationHelper.GetLicenseId());
            Assert.False(ApplicationHelper.GetShowNotifications());
            Assert.Equal(250, ApplicationHelper.GetDownloadLimit());
            Assert.Equal("https://api.example/", ApplicationHelper.GetHostname());
            // The raw row under TemporaryPassword differs from the plain text while the getter
            // returns it, so the getter reverses whatever SetTemporaryPassword applied before
            // storing.
            Assert.NotEqual("pw", Container.Resolve<IAppSettingDao>().Get("TemporaryPassword"));
            Assert.Equal("pw", ApplicationHelper.GetTemporaryPassword());

            ApplicationHelper.RemoveTemporaryPassword();
            // After removal the getter yields null, not an empty string.
            Assert.Null(ApplicationHelper.GetTemporaryPassword());

            ApplicationHelper.DeleteApplicationSettings();
            // The license id is back to the same default the fact checked at its start.
            Assert.Equal(Guid.Empty, ApplicationHelper.GetLicenseId());
            // The next start builds the database anew.
            Assert.True(DatabaseHelper.IsNewVersion());
        }

        [Fact]
        public void TheProxyPasswordIsStoredEncryptedAndTheModeUnderEitherName()
        {
            // An empty store yields a value equal to a default-constructed ProxySetting, compared
            // through ProxySetting's own equality.
            Assert.Equal(new ProxySetting(), ApplicationHelper.GetProxySettings());

            var proxy = new ProxySetting { ProxySettingMode = ProxySettingMode.PredefinedProxy, Server = "proxy.example", ServerPort = 3128, ProxyRequiresAuth = true, Username = "u", Password = "p@ss" };
            ApplicationHelper.SetProxySettings(proxy);

            // The password is read raw through the DAO: it differs from the plain text, and
            // DecryptString followed by ToInsecureString recovers it.
            var stored = Container.Resolve<IAppSettingDao>().Get("ProxyPassword");
            Assert.NotEqual("p@ss", stored);
            Assert.Equal("p@ss", stored.DecryptString().ToInsecureString());
            var read = ApplicationHelper.GetProxySettings();
            Assert.Equal(proxy, read);
            // The mode went in as PredefinedProxy and compares equal to Custom on the way out;
            // both this and the equality above must hold.
            Assert.Equal(ProxySettingMode.Custom, read.ProxySettingMode);

            // A mode stored under the older names still reads.
            Container.Resolve<IAppSettingDao>().Save("ProxySettingMode", "NoProxy");
            // The raw string NoProxy parses to ProxySettingMode.None.
            Assert.Equal(ProxySettingMode.None, ApplicationHelper.GetProxySettings().ProxySettingMode);
        }

        /// <summary>
        /// Returns the raw registry object, so callers convert it before comparing.
        /// </summary>
        static object OverlayValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Mellera\SyncOverlay"))
                return key.GetValue(name);
        }

        [Fact]
        public void TheExplorerExtensionsRegistryValuesAreWritten()
        {
            ApplicationHelper.EnableShellExtension(true);
            ApplicationHelper.SetRegistryLocalPath("/sync/Mellera;/sync/Mellera Common files");
            ApplicationHelper.SetRegistrySettingPath(ApplicationHelper.GetLocalAppDataDirectory());
            // Read as the Explorer extension reads them.
            Assert.Equal(1, Convert.ChangeType(OverlayValue("Enable"), typeof(int)));
            Assert.Equal(new[] { "/sync/Mellera", "/sync/Mellera Common files" }, ((string)OverlayValue("LocalPath")).Split(';'));
            Assert.Equal(ApplicationHelper.GetLocalAppDataDirectory(), OverlayValue("SettingPath"));

            ApplicationHelper.EnableShellExtension(false);
            Assert.Equal(0, Convert.ChangeType(OverlayValue("Enable"), typeof(int)));

            ApplicationHelper.SetAutoStart(true);
            Assert.True(ApplicationHelper.GetAutoStart());
            ApplicationHelper.SetAutoStart(false);
            Assert.False(ApplicationHelper.GetAutoStart());

            ApplicationHelper.CreateExplorerShortcut("/sync/Mellera", "Mellera Sync", "Mellera Sync", false);
            // The shortcut's key sits under the per-user CLSID branch; the "B" format yields the
            // braced GUID form used as the key name.
            var clsid = @"Software\Classes\CLSID\" + ConfigurationHelper.HomeCLSID.ToString("B");
            using (var key = Registry.CurrentUser.OpenSubKey(clsid + @"\Instance\InitPropertyBag"))
                Assert.Equal("/sync/Mellera", key.GetValue("TargetFolderPath"));
            ApplicationHelper.ShowNavigationPaneShortcut(false);
            using (var key = Registry.CurrentUser.OpenSubKey(clsid))
                Assert.Equal(0, key.GetValue("System.IsPinnedToNameSpaceTree"));
        }

        [Fact]
        public async Task TokensAreKeptInTheSettingsDatabase()
        {
            // The store is built directly over the settings DAO rather than resolved from the
            // container.
            ITokenStore store = new DbTokenStore(Container.Resolve<IAppSettingDao>());
            Assert.Null(await store.GetAsync());

            var issued = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            await store.SaveAsync(new TokenContainer { IdentityToken = "id", AccessToken = "access", RefreshToken = "refresh", AccessTokenExpiresIn = 3600, Issued = issued });
            // A second DbTokenStore does the reading, so the values must come from the database
            // and not from state held by the first instance.
            var token = await ((ITokenStore)new DbTokenStore(Container.Resolve<IAppSettingDao>())).GetAsync();
            // AccessTokenExpiresIn is compared as a long (3600L), and Issued is converted to UTC
            // so the check does not depend on the kind of DateTime the store returns.
            Assert.Equal(new object[] { "id", "access", "refresh", 3600L, issued }, new object[] { token.IdentityToken, token.AccessToken, token.RefreshToken, token.AccessTokenExpiresIn, token.Issued.ToUniversalTime() });

            await store.DeleteAsync();
            Assert.Null(await store.GetAsync());
        }

        /// <summary>
        /// Stub service: it returns a user with a fixed name and a new id each call, and Abort does
        /// nothing.
        /// </summary>
        class Users : IUsersService
        {
            public Task<User> GetMeAsync(CancellationToken cancellationToken = default) => Task.FromResult(new User { Id = Guid.NewGuid(), Username = "anna@example" });
            public void Abort() { }
        }

        [Fact]
        public async Task ReadingTheAccountRemembersTheUserName()
        {
            await new UsersServiceWrapper(new Users()).GetMeAsync();

            // Nothing else writes the user name in this fact, so the wrapper's GetMeAsync must
            // have stored it.
            Assert.Equal("anna@example", ApplicationHelper.GetUsername());
        }

        [Fact]
        public void ASubscriptionWithoutDateNeverExpires()
        {
            Assert.False(new Subscription().HasExpired());
            // With no expiry date, DaysLeft reports -1.
            Assert.Equal(-1, new Subscription().DaysLeft());
            Assert.True(new Subscription { Expires = DateTime.Now.AddHours(-1) }.HasExpired());
            // 1.2 days ahead gives 2, so a partial remaining day counts as a whole one.
            Assert.Equal(2, new Subscription { Expires = DateTime.Now.AddDays(1.2) }.DaysLeft());
        }
    }
}
