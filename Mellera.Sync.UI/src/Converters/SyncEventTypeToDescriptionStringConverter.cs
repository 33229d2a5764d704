/*
 * Maps a SyncEventType value to its longer explanatory text from the resource strings. Each listed
 * enum member reads a resource with the SyncEventTypeDescription_ prefix. Any other value gets the
 * generic unknown-error description. SyncEventTypeToStringConverter switches over the same members
 * and returns short labels instead.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.Entities;

namespace Mellera.Sync.UI.Converters
{
    /// <summary>
    /// Internal, so it is reachable only from XAML and code within this assembly.
    /// </summary>
    class SyncEventTypeToDescriptionStringConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Convert method
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="targetType">Target type</param>
        /// <param name="parameter">Parameter</param>
        /// <param name="culture">Culture</param>
        /// <returns>An object</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Overwritten on every path through the switch, since the default branch also assigns.
            var computedString = string.Empty;
            // Unboxes the bound value with no guard. A null value or a boxed value of another type
            // throws here, and there is no catch in this method.
            switch ((SyncEventType) value)
            {
                // None has its own text and does not share the unknown-error fallback.
                case SyncEventType.None:
                    computedString = ResourceHelper.SyncEventTypeDescription_None;
                    break;
                case SyncEventType.LocalProviderReadError:
                    computedString = ResourceHelper.SyncEventTypeDescription_LocalProviderReadError;
                    break;
                case SyncEventType.LocalProviderFaildToNormalize:
                    computedString = ResourceHelper.SyncEventTypeDescription_LocalProviderFaildToNormalize;
                    break;
                case SyncEventType.RemoteProviderDuplicateInRemoteMetaDataStore:
                    computedString = ResourceHelper.SyncEventTypeDescription_RemoteProviderDuplicateInRemoteMetaDataStore;
                    break;
                case SyncEventType.RemoteProviderAccessDenied:
                    computedString = ResourceHelper.SyncEventTypeDescription_RemoteProviderAccessDenied;
                    break;
                case SyncEventType.RemoteProviderLockedOnServer:
                    computedString = ResourceHelper.SyncEventTypeDescription_RemoteProviderLockedOnServer;
                    break;
                case SyncEventType.LocalProviderUnknownError:
                    computedString = ResourceHelper.SyncEventTypeDescription_LocalProviderUnknownError;
                    break;
                case SyncEventType.RemoteProviderCouldNotLoadLocalFile:
                    computedString = ResourceHelper.SyncEventTypeDescription_RemoteProviderCouldNotLoadLocalFile;
                    break;
                case SyncEventType.RemoteProviderUnknownError:
                    computedString = ResourceHelper.SyncEventTypeDescription_RemoteProviderUnknownError;
                    break;

                // Cases here and above each read one resource. A member added to the enum needs a
                // case in both this switch and the one in SyncEventTypeToStringConverter,
                // otherwise it shows the unknown text.
                case SyncEventType.ExcludedDueToPolicy_FileSize:
                    computedString = ResourceHelper.SyncEventTypeDescription_ExcludedDueToPolicy_FileSize;
                    break;
                case SyncEventType.FileSystemPathLengthExceeded:
                    computedString = ResourceHelper.SyncEventTypeDescription_FileSystemPathLengthExceeded;
                    break;
                case SyncEventType.MaximumFileSizeExceeded:
                    computedString = ResourceHelper.SyncEventTypeDescription_MaximumFileSizeExceeded;
                    break;
                case SyncEventType.InvalidCharacters:
                    computedString = ResourceHelper.SyncEventTypeDescription_InvalidCharacters;
                    break;
                // Covers any member without a case and numeric values outside the defined members.
                default:
                    computedString = ResourceHelper.SyncEventTypeDescription_UnknownError;
                    break;
            }
            // Whatever the resource returns is passed through as is.
            return computedString;
        }

        /// <summary>
        /// Convert back method
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="targetType">Target type</param>
        /// <param name="parameter">Parameter</param>
        /// <param name="culture">Culture</param>
        /// <returns>An object</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
