/*
 * Drives MainWindowViewModel's state objects by calling the current state's handlers directly. It
 * then asserts which state the view model moved to, which members the fake sync manager saw and
 * what the bus announced. The constructor resets the settings database, builds the view model over
 * fakes, sets its private restart timer by reflection and starts each test in Starting. Each
 * handler's task is waited on before asserting, so the state change has happened. The
 * SettingsDatabase collection keeps these tests from running in parallel with other tests that
 * share that database.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Timers;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Enumerators;
using Mellera.Sync.Exceptions;
using Mellera.Sync.Interfaces;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Mellera.Sync.Tests.Common;
using Mellera.Sync.UI.Converters;
using Mellera.Sync.UI.ViewModels;
using Mellera.Sync.UI.ViewModels.MainViewModelStates;
using Retlang.Fibers;
using Xunit;

namespace Mellera.Sync.Tests.UI
{
    /// <summary>
    /// The main window's states, fed the events MainWindowViewModel forwards to them.
    /// </summary>
    [Collection(SettingsDatabase.Name)]
    public class MainViewModelStateTests
    {
        /// <summary>
        /// The fake records member names, so the tests check for Stop and Start by name.
        /// </summary>
        private readonly Fake<ISyncManager> m_SyncManager = new Fake<ISyncManager>();
        private readonly IMessageBus m_Bus = new MessageBus();
        private readonly MainWindowViewModel m_ViewModel;
        /// <summary>
        /// AutoReset is false, so the timer fires once. The tests read Enabled to see whether
        /// pausing armed it and resuming disarmed it.
        /// </summary>
        private readonly Timer m_RestartTimer = new Timer { AutoReset = false };

        public MainViewModelStateTests()
        {
            // The database is reset before its schema is updated, so each test starts with no
            // stored account or settings.
            SettingsDatabase.Reset();
            DatabaseHelper.UpdateDatabase();
            // GetHomeSyncFolder answers a fake folder instead of null. Every other member gets the
            // fake's default answer.
            m_SyncManager.Answer = i => i.Method.Name == nameof(ISyncManager.GetHomeSyncFolder) ? new Fake<ISyncFolder>().Object : null;
            var settings = new Fake<ISettingsService>().Object;
            var users = new Fake<IUsersService>().Object;
            // The proxy tab's constructor asks WPF whether it runs in the designer, which Mono cannot answer.
            var proxySettings = (ProxySettingsViewModel)FormatterServices.GetUninitializedObject(typeof(ProxySettingsViewModel));
            m_ViewModel = new MainWindowViewModel(new GeneralSettingsViewModel(m_SyncManager.Object, settings), new AccountSettingsViewModel(m_SyncManager.Object, users),
                proxySettings, m_SyncManager.Object, m_Bus, settings, new Fake<IInternalClientService>().Object, users);
            // LoadViewModelData, which needs the WPF dispatcher, creates the timer.
            typeof(MainWindowViewModel).GetField("m_RestartTimer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m_ViewModel, m_RestartTimer);
            // Each test starts from Starting, with a fresh PoolFiber.
            m_ViewModel.CurrentState = new Starting(m_ViewModel, m_Bus, new PoolFiber());
        }

        [Fact]
        public void PauseStopsTheSyncUntilResumeStartsItAgain()
        {
            // An account id is stored so that resuming has an account. Without one, resuming leads
            // to Error, as the next test shows.
            ApplicationHelper.SetAccountId(Guid.NewGuid());
            // The message takes the previous state first and the new state second, so this moves
            // from Downloading to Ready.
            m_ViewModel.CurrentState.OnSyncServerStatusChanged(new SyncStateChangedMessage(SyncState.Downloading, SyncState.Ready)).Wait();

            m_ViewModel.PauseImplementation().Wait();
            // While paused, a switch to Downloading and a lost network both leave the view model
            // in Paused.
            m_ViewModel.CurrentState.OnSyncServerStatusChanged(new SyncStateChangedMessage(SyncState.Ready, SyncState.Downloading)).Wait();
            m_ViewModel.CurrentState.OnNetworkConnectionDown().Wait();

            Assert.IsType<Paused>(m_ViewModel.CurrentState);
            Assert.Contains(nameof(ISyncManager.Stop), m_SyncManager.Calls);
            // Pausing armed the restart timer.
            Assert.True(m_RestartTimer.Enabled);

            // Resuming returns to Starting, calls Start and disarms the timer.
            m_ViewModel.ResumeImplementation().Wait();

            Assert.IsType<Starting>(m_ViewModel.CurrentState);
            Assert.Contains(nameof(ISyncManager.Start), m_SyncManager.Calls);
            Assert.False(m_RestartTimer.Enabled);
        }

        [Fact]
        public void ResumeWithoutAnAccountIsAnError()
        {
            // No account id is stored after the reset, so resuming fails into Error without
            // calling Start.
            m_ViewModel.PauseImplementation().Wait();

            m_ViewModel.ResumeImplementation().Wait();

            Assert.IsType<Error>(m_ViewModel.CurrentState);
            Assert.DoesNotContain(nameof(ISyncManager.Start), m_SyncManager.Calls);
        }

        [Fact]
        public void AFailedCommandLeavesTheErrorShown()
        {
            // The fake settings service answers no web addresses, so opening the account page fails.
            m_ViewModel.ManageAccountImplementation().Wait();

            // A failed command sets HasError and does not leave the view model busy.
            Assert.True(m_ViewModel.HasError);
            Assert.False(m_ViewModel.IsBusy);
        }

        [Fact]
        public void SyncErrorsChooseTheStateAndNotifyOnEntering()
        {
            // The bus is subscribed before any error, so no notification is missed.
            var notifications = Bus.Receive(m_Bus.OnNotification);

            Fail(StatusCode.InsufficientStorage);
            // The second insufficient-storage error stays in the same state, and the final TryTake
            // shows that it sends no second notification.
            Fail(StatusCode.InsufficientStorage);
            Assert.IsType<InsufficientStorage>(m_ViewModel.CurrentState);
            Assert.IsType<InsufficientStorageNotificationMessage>(notifications.Next());

            m_ViewModel.Subscription = new Subscription { IsTrial = true };
            // An expired account on a trial subscription leads to TrialEnded. On a paid one it
            // leads to Error.
            Fail(StatusCode.AccountHasExpired);
            Assert.IsType<TrialEnded>(m_ViewModel.CurrentState);
            Assert.IsType<TrialEndedNotificationMessage>(notifications.Next());

            Fail(StatusCode.ConnectionError);
            Assert.IsType<Offline>(m_ViewModel.CurrentState);

            m_ViewModel.Subscription = new Subscription { IsTrial = false };
            Fail(StatusCode.AccountHasExpired);
            Assert.IsType<Error>(m_ViewModel.CurrentState);

            // Within 300 ms nothing more arrives: Offline, Error and the repeated
            // InsufficientStorage announced nothing.
            Assert.False(notifications.TryTake(out _, 300));
        }

        [Fact]
        public void StatusAndProgressShowTheWorkLeftUntilReady()
        {
            var home = Guid.NewGuid();
            var team = Guid.NewGuid();

            m_ViewModel.CurrentState.OnSyncServerStatusChanged(new SyncStateChangedMessage(SyncState.Ready, SyncState.Downloading)).Wait();
            // The Ready to Downloading change enters Syncing. Each progress message gives a
            // replica's total and completed operations.
            m_ViewModel.CurrentState.OnProgressChanged(new List<ProgressChangedMessage> { Progress(home, 10, 4), Progress(team, 5, 5), Progress(home, 10, 7) }).Wait();
            m_ViewModel.CurrentState.OnSyncServerStatusChanged(new SyncStateChangedMessage(SyncState.Downloading, SyncState.Uploading)).Wait();
            m_ViewModel.CurrentState.OnProgressChanged(new List<ProgressChangedMessage> { Progress(team, 8, 2) }).Wait();

            // The expected 9 equals the latest total minus completed of each replica: home 10 − 7
            // = 3, plus team 8 − 2 = 6.
            Assert.Equal(9, Assert.IsType<Syncing>(m_ViewModel.CurrentState).RemainingOperations);
            // The state text is ReadyWithProgress with %remaining% replaced by that count.
            Assert.Equal(ResourceHelper.ApplicationStateText_ReadyWithProgress.Replace("%remaining%", "9"), ConverterTests.Convert(new StateToStringConverter(), m_ViewModel.CurrentState));

            m_ViewModel.CurrentState.OnSyncServerStatusChanged(new SyncStateChangedMessage(SyncState.Uploading, SyncState.Ready)).Wait();
            Assert.IsType<Ready>(m_ViewModel.CurrentState);

            // Losing the network leads to Offline, and regaining it returns to Starting.
            m_ViewModel.CurrentState.OnNetworkConnectionDown().Wait();
            Assert.IsType<Offline>(m_ViewModel.CurrentState);
            m_ViewModel.CurrentState.OnNetworkConnectionUp().Wait();
            Assert.IsType<Starting>(m_ViewModel.CurrentState);
        }

        private void Fail(StatusCode statusCode)
        {
            // The exception's message is the status code's name.
            m_ViewModel.CurrentState.OnSyncError(new SyncEngineException(statusCode, statusCode.ToString()));
        }

        private static ProgressChangedMessage Progress(Guid replica, int total, int completed)
        {
            // Only the replica and the counts matter here, so the provider is left at its default.
            return new ProgressChangedMessage(replica, total, completed, default(Provider));
        }
    }
}
