/*
 * Checks that the branding assembly is found and supplies the configuration type, product name and
 * language list. It also checks that ResourceHelper texts come out with brand placeholders
 * replaced while caller placeholders stay, that images and tray icons come from the branding
 * assembly, and that ApplicationHelper.SetCulture keeps the UI culture within the brand's
 * languages. The class touches no database, so it sits outside the settings collection; the
 * culture fact restores both culture settings it changes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.Helpers;
using Xunit;

namespace Mellera.Sync.Tests.Common
{
    public class BrandingAndResourceTests
    {
        [Fact]
        public void TheBrandingBesideCommonIsLoadedAndRead()
        {
            // The assembly's simple name and the configuration type's full name pin down which
            // brand was loaded.
            Assert.Equal("Sync.Branding.Mellera", ConfigurationHelper.GetBrandingResourceAssembly().GetName().Name);
            Assert.Equal("Mellera.Sync.Branding.Mellera.Configuration", ConfigurationHelper.GetConfiguration().GetType().FullName);
            Assert.Equal("Mellera Sync", ConfigurationHelper.FullProductName);
            // Assert.Equal compares sequences in order, so the language order is part of the
            // contract.
            Assert.Equal(new[] { "en", "sv" }, ConfigurationHelper.Languages);
        }

        [Fact]
        public void TextsHaveTheBrandsNamesAndTheCallersPlaceholders()
        {
            Assert.Equal("Sign in - Mellera Sync", ResourceHelper.Login_Title);
            // %homesyncfoldername% is itself a text of the set.
            Assert.Equal("Open My files", ResourceHelper.ContextMenu_OpenHomeFolder);
            // The expected text is built at run time from ResourceHelper.Version and the current
            // year, so the label must be filled in when it is read.
            Assert.Equal("Version " + ResourceHelper.Version + ", © " + DateTime.Now.Year + " Mellera", ResourceHelper.GeneralSettings_VersionLabel);
            // Caller placeholders such as %days%, %size% and %unit% are left in place for the code
            // that formats the message.
            Assert.Equal("Your trial ends in %days% days.", ResourceHelper.NotificationMessageText_TrialInfo);
            Assert.Equal("%size% %unit%", ResourceHelper.FormatedDataStringWithUnit);
        }

        [Fact]
        public void EveryTextResolves()
        {
            // Reflection gathers every public static string property; Version is skipped because
            // it is a version number, not a text.
            var texts = typeof(ResourceHelper).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string) && p.Name != "Version")
                .Select(p => new { p.Name, Text = (string)p.GetValue(null) })
                .ToList();

            // The lower bound makes sure the reflection actually found the texts, so an empty list
            // cannot pass the check below.
            Assert.True(texts.Count > 230);
            // "###" and the two brand placeholders mark unresolved texts; the fact selects names
            // so that a failure lists the offending properties.
            Assert.Empty(texts.Where(t => t.Text == "###" || t.Text.Contains("%fullproductname%") || t.Text.Contains("%homesyncfoldername%")).Select(t => t.Name));
            // The message and its caption must resolve to distinct texts.
            Assert.NotEqual(ResourceHelper.MessageBox_MoveSyncFolderConflictMessage, ResourceHelper.MessageBox_MoveSyncFolderConflictCaption);
        }

        [Fact]
        public void ImagesAndTrayIconsComeFromTheBranding()
        {
            Assert.NotNull(ResourceHelper.Logo);
            Assert.NotNull(ResourceHelper.TourStep3);
            Assert.NotNull(ResourceHelper.SystrayIcon_ProgramIcon);
            Assert.NotNull(ResourceHelper.SystrayIcon_Error);
            // WPF registers the pack scheme when it starts.
            if (!UriParser.IsKnownScheme("pack"))
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            // OriginalString is compared so that Uri normalisation cannot change the expected
            // text.
            Assert.Equal("pack://application:,,,/Sync.Branding.Mellera;Component/Resources/Working.ico", ResourceHelper.SystrayIconUri_Working.OriginalString);

            // The pack URIs name the WPF resources of the branding assembly.
            var branding = ConfigurationHelper.GetBrandingResourceAssembly();
            // g.resources holds the compiled WPF resources of the branding assembly; its keys are
            // lower-cased, which is why the icon names below are lower case while the pack URI
            // says Working.ico.
            using (var reader = new ResourceReader(branding.GetManifestResourceStream("Sync.Branding.Mellera.g.resources")))
            {
                var names = reader.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).ToList();
                foreach (var icon in new[] { "online", "offline", "working", "error" })
                {
                    Assert.Contains("resources/" + icon + ".ico", names);
                }
            }
        }

        [Fact]
        public void SetCultureKeepsToTheBrandsLanguages()
        {
            // Both the thread's and the default UI culture are saved, because SetCulture changes
            // both and later facts on this thread would otherwise inherit sv or en.
            var before = Thread.CurrentThread.CurrentUICulture;
            var beforeDefault = CultureInfo.DefaultThreadCurrentUICulture;
            try
            {
                ApplicationHelper.SetCulture("sv");
                Assert.Equal("sv", Thread.CurrentThread.CurrentUICulture.Name);

                ApplicationHelper.SetCulture("de");
                // "de" is not among the brand's languages, so SetCulture falls back to en for both
                // the thread and the default culture.
                Assert.Equal("en", Thread.CurrentThread.CurrentUICulture.Name);
                Assert.Equal("en", CultureInfo.DefaultThreadCurrentUICulture.Name);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
                CultureInfo.DefaultThreadCurrentUICulture = beforeDefault;
            }
        }
    }
}
