/*
 * Checks the value converters that turn main-window states, byte counts, stored transfer types and
 * setup wizard steps into the texts, icons, visibilities and flags the UI binds to. Each assertion
 * builds a converter and sends one value through Convert, which calls the converter's Convert
 * method by reflection, so no compile-time WPF reference is needed. The size test switches the
 * thread's UI culture to invariant and restores it in finally. MainViewModelStateTests reuses
 * Convert.
 */
using System;
using System.Globalization;
using System.Threading;
using Mellera.Sync.BaseResources;
using Mellera.Sync.UI.Converters;
using Mellera.Sync.UI.ViewModels;
using Mellera.Sync.UI.ViewModels.MainViewModelStates;
using Xunit;
using StoredTransferType = Mellera.Sync.Common.Entities.TransferEventType;

namespace Mellera.Sync.Tests.UI
{
    public class ConverterTests
    {
        [Fact]
        public void TheTrayShowsEachStatesTextIconAndMenuItems()
        {
            // The states get null for all three constructor arguments, because the assertions
            // below only pass them to converters.
            var paused = new Paused(null, null, null);
            var ready = new Ready(null, null, null);
            var syncing = new Syncing(null, null, null);
            // WPF registers the pack scheme of the icon URIs when it starts.
            if (!UriParser.IsKnownScheme("pack"))
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);

            Assert.Equal(ResourceHelper.ApplicationStateText_Paused, Convert(new StateToStringConverter(), paused));
            Assert.Equal(ResourceHelper.ApplicationStateText_Syncing, Convert(new StateToStringConverter(), syncing));
            // The tooltip is the SystrayTooltip resource with its %state% placeholder replaced by
            // the state's own text.
            Assert.Equal(ResourceHelper.SystrayTooltip.Replace("%state%", ResourceHelper.ApplicationStateText_Paused), Convert(new StateToTaskBarIconToolTipConverter(), paused));
            // Syncing maps to the working icon and Paused to the offline icon.
            Assert.Equal(ResourceHelper.SystrayIconUri_Working, Convert(new StateToIconSourceConverter(), syncing));
            Assert.Equal(ResourceHelper.SystrayIconUri_Offline, Convert(new StateToIconSourceConverter(), paused));

            // The parameter holds a state name, a flag and a hiding kind. With false, a matching
            // state is Visible and any other state gets the third part's kind. With true the match
            // is reversed, so Ready is Visible. Given only the name, a matching Paused comes out
            // Hidden.
            Assert.Equal("Visible", Convert(new StateToVisibilityConverter(), paused, "Paused;false;collapsed").ToString());
            Assert.Equal("Collapsed", Convert(new StateToVisibilityConverter(), ready, "Paused;false;collapsed").ToString());
            Assert.Equal("Visible", Convert(new StateToVisibilityConverter(), ready, "Paused;true;hidden").ToString());
            Assert.Equal("Hidden", Convert(new StateToVisibilityConverter(), paused, "Paused").ToString());
        }

        [Fact]
        public void SizesShowWholeNumbersBelowAGigabyte()
        {
            // The UI culture is saved so that finally can restore it for the tests that run after
            // this one.
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                // 1572864 bytes is 1.5 MiB, and below a gigabyte it shows as "2 MB". 1610612736 is
                // 1.5 × 1073741824 and shows as "1.5 GB", with the invariant culture's dot.
                Assert.Equal("2 MB", Convert(new BytesToFormatedDataStringConverter(), 1572864L));
                Assert.Equal("1.5 GB", Convert(new BytesToFormatedDataStringConverter(), 1610612736L));
                Assert.Equal("0 bytes", Convert(new BytesToFormatedDataStringConverter(), 0L));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void TransferTypesAndWizardStepsMapToTheirTexts()
        {
            Assert.Equal(ResourceHelper.TransferEventTypeText_RemoteMove, Convert(new SyncTransferEventTypeToStringConverter(), StoredTransferType.RemoteMove));
            // An enum value with no named member, such as 42, gives an empty string, and so does
            // null.
            Assert.Equal(string.Empty, Convert(new SyncTransferEventTypeToStringConverter(), (StoredTransferType)42));
            Assert.Equal(string.Empty, Convert(new SyncTransferEventTypeToStringConverter(), null));

            // Summary gives true and SelectiveSyncCommon gives false. With the parameter "true",
            // LicenseStep gives true.
            Assert.Equal(true, Convert(new WizardStepIsLastStepToBooleanConverter(), SetupWizardViewModel.WizardStep.Summary));
            Assert.Equal(false, Convert(new WizardStepIsLastStepToBooleanConverter(), SetupWizardViewModel.WizardStep.SelectiveSyncCommon));
            Assert.Equal(true, Convert(new WizardStepIsLastStepToBooleanConverter(), SetupWizardViewModel.WizardStep.LicenseStep, "true"));
        }

        /// <summary>
        /// IValueConverter.Convert, called without compiling against WPF.
        /// </summary>
        internal static object Convert(object converter, object value, object parameter = null)
        {
            // The argument array matches IValueConverter.Convert(value, targetType, parameter,
            // culture), with object as the target type and the invariant culture. GetMethod finds
            // the single public method named Convert. A converter with overloads of that name
            // would make it throw AmbiguousMatchException.
            return converter.GetType().GetMethod("Convert").Invoke(converter, new[] { value, typeof(object), parameter, CultureInfo.InvariantCulture });
        }
    }
}
