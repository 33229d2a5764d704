/*
 * Runs the update, shutdown and transfer-event watchers against a local stub server, a TCP port
 * and the settings database. It checks what each watcher publishes on the message bus or stores.
 * The constructor resets the database and registers the watchers and MessageBus in the shared
 * container. It then updates the schema and resolves the bus from that same container, which the
 * tests subscribe to. Dispose disposes the container after each test, and one ServerFixture serves
 * the whole class.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Castle.MicroKernel.Registration;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Mellera.Sync.Tests.Api4Wrapper;
using Mellera.Sync.Tests.Common;
using Mellera.Sync.UI.Utils;
using Mellera.Sync.UI.ViewModels.ActivityLog;
using Xunit;
using StoredTransferType = Mellera.Sync.Common.Entities.TransferEventType;

namespace Mellera.Sync.Tests.UI
{
    /// <summary>
    /// The background watchers, registered and started the way App.InstallComponents and
    /// App.StartWatchers do it.
    /// </summary>
    [Collection(SettingsDatabase.Name)]
    public class WatcherTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture m_Server;
        private readonly IMessageBus m_Bus;

        public WatcherTests(ServerFixture server)
        {
            m_Server = server;
            SettingsDatabase.Reset();
            // The watchers come from the container, as they do in App.InstallComponents, so their
            // dependencies are resolved the same way.
            Container.Instance.Register(
                Component.For<ShutdownWatcher>().ImplementedBy<ShutdownWatcher>(),
                Component.For<UpdateWatcher>().ImplementedBy<UpdateWatcher>(),
                Component.For<TransferEventWatcher>().ImplementedBy<TransferEventWatcher>(),
                Component.For<IMessageBus>().ImplementedBy<MessageBus>());
            DatabaseHelper.UpdateDatabase();
            m_Bus = Container.Resolve<IMessageBus>();
        }

        public void Dispose()
        {
            // Disposes the watchers, which closes their port and host.
            Container.Dispose();
        }

        [Fact]
        public void OnlyANewerVersionForTheRunningOneIsDownloadedWithItsOwnSetupAndAnnounced()
        {
            // The manifest URL points at the fixture's stub server. It is written into the config
            // file because that is where the watcher's configuration is read from.
            SetAppSetting("UpdateManifestUrl", new Uri(m_Server.BaseUri, "Update/Version.xml").ToString());
            var current = ApplicationHelper.GetCurrentVersion();
            var next = new Version(current.Major + 1, 0, 0, 0);
            // Publish takes the offered version, the range of running versions it applies to, and
            // the setup's contents. The first entry offers the current version itself. The second
            // offers a newer version only to installs already on it, so neither entry applies.
            Publish(current, current, current, "old");
            Publish(next, next, next, "not for this version");
            var watcher = Container.Resolve<UpdateWatcher>();

            Assert.False(watcher.CheckForUpdate());

            // This setup applies to running versions from current.Major.0 up to current, so the
            // running version qualifies.
            Publish(next, new Version(current.Major, 0), current, "new setup");
            // The subscription is made before Start so the announcement cannot be missed.
            var announced = Bus.Receive(m_Bus.OnNewVersionDownloaded);
            // A 100 ms interval lets the first check run soon. Next waits up to 20 seconds for it.
            watcher.CheckInterval = TimeSpan.FromMilliseconds(100);
            watcher.Start();

            var path = announced.Next().InstallationFilePath;
            // The downloaded setup sits at the watcher's installation file path and holds exactly
            // the published contents.
            Assert.Equal(watcher.GetInstallationFileFullName(), path);
            Assert.Equal("new setup", File.ReadAllText(path));
        }

        [Fact]
        public void AShutdownRequestOnThePortPublishesOnShutdown()
        {
            var shutdowns = Bus.Receive(m_Bus.OnShutdown);
            Container.Resolve<ShutdownWatcher>().Start(5000);

            // The "hello" line is sent first and gives no shutdown, and the single Next plus the
            // empty TryTake show that only one shutdown was published.
            Send("hello");
            Send("shutdown");

            shutdowns.Next();
            Assert.False(shutdowns.TryTake(out _, 500));
        }

        [Fact]
        public void ATransferIsStoredAndShownInTheHistory()
        {
            Container.Resolve<TransferEventWatcher>().Start();
            // The bus message carries its own TransferEventType. The history must show it as the
            // stored type with the same name.
            m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(@"C:\Sync\a.txt", DateTime.Now, Messaging.Messages.TransferEventType.RemoteRename));

            var history = new HistoryViewModel(Container.Resolve<ITransferEventDao>());
            // The event is stored asynchronously, so the history is reloaded every 100 ms, up to
            // 100 times (about 10 seconds), until an item appears.
            for (var i = 0; i < 100 && !history.HistoryItems.Any(); i++)
            {
                Thread.Sleep(100);
                history.LoadViewModelDataAsync(CancellationToken.None).Wait();
            }

            var item = Assert.Single(history.HistoryItems);
            Assert.Equal(@"C:\Sync\a.txt", item.FullPath);
            Assert.Equal(StoredTransferType.RemoteRename, item.Type);
        }

        private void Publish(Version version, Version from, Version to, string setup)
        {
            using (var http = new HttpClient())
            {
                // The stub takes the version, the from and to range and the file name in the query
                // string. The POST body is the setup's contents.
                var url = new Uri(m_Server.BaseUri, $"stub/update?version={version}&from={from}&to={to}&name=MelleraSync-{version}.exe");
                // Result blocks until the stub answers. EnsureSuccessStatusCode throws if the stub
                // rejects the entry.
                http.PostAsync(url, new StringContent(setup)).Result.EnsureSuccessStatusCode();
            }
        }

        private static void Send(string request)
        {
            // The port comes from configuration. int.Parse throws if the setting is not a number.
            using (var client = new TcpClient("127.0.0.1", int.Parse(ConfigurationHelper.ShutdownPort)))
            {
                // The request ends with a newline.
                var bytes = Encoding.UTF8.GetBytes(request + "\n");
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Writes the value into the app config file, as an installation's config would hold it.
        /// </summary>
        private static void SetAppSetting(string key, string value)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            // The key is removed before it is added, because adding a key that already exists
            // throws.
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            // Only the changed settings are written. RefreshSection makes the next read of
            // appSettings go back to the file.
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            // Mono's RefreshSection does nothing; dropping its cached configuration rereads the file.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            // Each step is null-conditional, so on a runtime without these private fields nothing
            // happens.
            system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, null);
        }
    }
}
