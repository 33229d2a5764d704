/*
 * Tests the setup wizard's selective-sync step in both forms: the home folder (IsCommon false) and
 * the team folder (IsCommon true). Step builds each step over fakes. The settings service answers
 * a Files root and, optionally, a Common root. The client service answers a fixed tree with Docs
 * holding Old and New. The wizard context starts with Docs\Old excluded. NextStepImplementation
 * writes the user's choices into the shared Context, which the asserts read.
 */
using System;
using System.Collections.Generic;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.UI;
using Mellera.Sync.UI.ViewModels;
using Xunit;
using WizardSelectiveSync = Mellera.Sync.UI.ViewModels.SetupWizard.SelectiveSyncViewModel;

namespace Mellera.Sync.Tests.UI
{
    /// <summary>
    /// The setup wizard's home and team folder steps, which fill the wizard's context.
    /// </summary>
    public class WizardSelectiveSyncTests
    {
        private readonly Guid m_HomeRoot = Guid.NewGuid();
        private readonly Context m_Context = new Context();

        [Fact]
        public void OnlyTheFoldersLeftUncheckedAreExcluded()
        {
            // The home form is shown here because the fake settings service answers a Files root.
            var home = Step(false, true);
            home.LoadViewModelData(m_Context).Wait();
            Assert.True(home.ShouldBeShownAsync().Result);

            // Docs\Old was excluded before: it comes back unchecked, Docs half checked.
            var docs = Assert.Single(home.ExcludeFoldersViewModel.ExcludedFolders);
            // Null means half checked, since Old is unchecked and New is checked.
            Assert.Null(docs.IsChecked);
            home.Mode = WizardSelectiveSync.SelectiveSyncMode.Selective;
            // In Selective mode, only the unchecked Docs\Old is written back as excluded.
            home.NextStepImplementation().Wait();
            Assert.Equal(new[] { @"Docs\Old" }, m_Context.HomeExcludeFolders);

            home.Mode = WizardSelectiveSync.SelectiveSyncMode.SyncAll;
            // SyncAll clears the exclusions, even though Docs\Old is still unchecked.
            home.NextStepImplementation().Wait();
            Assert.Empty(m_Context.HomeExcludeFolders);
        }

        [Fact]
        public void TheTeamFolderIsSyncedUnlessDeclinedOrMissing()
        {
            var team = Step(true, true);
            team.LoadViewModelData(m_Context).Wait();
            // With a Common root present and no decline, the team folder is synced.
            team.NextStepImplementation().Wait();
            Assert.True(m_Context.DoSyncCommon);

            // Declining with IsDoNotSync turns DoSyncCommon off for the same context.
            team.IsDoNotSync = true;
            team.NextStepImplementation().Wait();
            Assert.False(m_Context.DoSyncCommon);

            var noTeam = Step(true, false);
            noTeam.LoadViewModelData(m_Context).Wait();
            noTeam.NextStepImplementation().Wait();
            // Without a Common root the team step is not shown, and DoSyncCommon stays false.
            Assert.False(noTeam.ShouldBeShownAsync().Result);
            Assert.False(m_Context.DoSyncCommon);
        }

        private WizardSelectiveSync Step(bool isCommon, bool withTeamFolder)
        {
            // Each call restores the prior exclusion, so every step starts from Docs\Old excluded.
            m_Context.HomeExcludeFolders = new[] { @"Docs\Old" };
            var roots = new List<RootFolder> { new RootFolder { Id = m_HomeRoot, RootFolderType = RootFolderType.Files } };
            if (withTeamFolder)
                roots.Add(new RootFolder { Id = Guid.NewGuid(), RootFolderType = RootFolderType.Common });

            // The answer is typed as Task<IEnumerable<RootFolder>> to match the method's return
            // type, because the proxy's return value must be assignable to it. Other calls get the
            // fake's defaults.
            var settings = new Fake<ISettingsService> { Answer = i => i.Method.Name == nameof(ISettingsService.GetRootFoldersAsync) ? System.Threading.Tasks.Task.FromResult<IEnumerable<RootFolder>>(roots) : null };
            var top = Guid.NewGuid();
            var docs = Guid.NewGuid();
            // The top folder has an empty name and Guid.Empty as its parent. Docs hangs under it,
            // and Old and New under Docs, so Old's relative path is Docs\Old.
            var tree = new Root
            {
                Dirs = new[]
                {
                    new ResourceDir { Id = top, ParentId = Guid.Empty, Name = "" },
                    new ResourceDir { Id = docs, ParentId = top, Name = "Docs" },
                    new ResourceDir { Id = Guid.NewGuid(), ParentId = docs, Name = "Old" },
                    new ResourceDir { Id = Guid.NewGuid(), ParentId = docs, Name = "New" }
                }
            };
            var folders = new Fake<IInternalClientService> { Answer = i => i.Method.Name == nameof(IInternalClientService.GetDirectoryListAsync) ? System.Threading.Tasks.Task.FromResult(tree) : null };

            var excludeFolders = new ExcludeFoldersViewModel(new Fake<ISyncFolderDao>().Object, folders.Object, settings.Object);
            // IsCommon chooses between the home and team forms of the same step.
            return new WizardSelectiveSync(excludeFolders, settings.Object) { IsCommon = isCommon };
        }

        private class Context : IWizardContextObject
        {
            public string ComputerName { get; set; }
            public string SyncFolderLocation { get; set; }
            /// <summary>
            /// The exclusion lists start empty instead of null.
            /// </summary>
            public IEnumerable<string> HomeExcludeFolders { get; set; } = new List<string>();
            public IEnumerable<string> CommonExcludeFolders { get; set; } = new List<string>();
            public bool DoSyncCommon { get; set; }
        }
    }
}
