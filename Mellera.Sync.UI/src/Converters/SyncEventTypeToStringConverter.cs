/*
 * Maps a SyncEventType value to its short display label from the resource strings. Each listed
 * member reads a resource with the SyncEventType_ prefix, and anything else gets the generic
 * unknown-error label. The member list matches SyncEventTypeToDescriptionStringConverter, which
 * returns longer descriptions for the same values.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.Entities;

namespace Mellera.Sync.UI.Converters
{
    /// <summary>
    /// Internal, so it is visible only within this assembly, XAML included.
    /// </summary>
    class SyncEventTypeToStringConverter : IValueConverter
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
            // Every branch of the switch assigns, so this initial empty text is never returned.
            var computedString = string.Empty;
            // Direct unboxing: null throws NullReferenceException and a value of another boxed
            // type throws InvalidCastException; nothing here catches them.
            switch ((SyncEventType) value)
            {
                // Same member order as the description converter, which keeps the two switches
                // easy to compare line for line.
                case SyncEventType.None:
                    computedString = ResourceHelper.SyncEventType_None;
                    break;
                case SyncEventType.LocalProviderReadError:
                    computedString = ResourceHelper.SyncEventType_LocalProviderReadError;
                    break;
                case SyncEventType.LocalProviderFaildToNormalize:
                    computedString = ResourceHelper.SyncEventType_LocalProviderFaildToNormalize;
                    break;
                case SyncEventType.RemoteProviderDuplicateInRemoteMetaDataStore:
                    computedString = ResourceHelper.SyncEventType_RemoteProviderDuplicateInRemoteMetaDataStore;
                    break;
                case SyncEventType.RemoteProviderAccessDenied:
                    computedString = ResourceHelper.SyncEventType_RemoteProviderAccessDenied;
                    break;
                case SyncEventType.RemoteProviderLockedOnServer:
                    computedString = ResourceHelper.SyncEventType_RemoteProviderLockedOnServer;
                    break;
                case SyncEventType.LocalProviderUnknownError:
                    computedString = ResourceHelper.SyncEventType_LocalProviderUnknownError;
                    break;
                case SyncEventType.RemoteProviderCouldNotLoadLocalFile:
                    computedString = ResourceHelper.SyncEventType_RemoteProviderCouldNotLoadLocalFile;
                    break;
                case SyncEventType.RemoteProviderUnknownError:
                    computedString = ResourceHelper.SyncEventType_RemoteProviderUnknownError;
                    break;

                // The cases from here mirror the last four of the description converter; a member
                // missing from either switch shows the unknown label there only.
                case SyncEventType.ExcludedDueToPolicy_FileSize:
                    computedString = ResourceHelper.SyncEventType_ExcludedDueToPolicy_FileSize;
                    break;
                case SyncEventType.FileSystemPathLengthExceeded:
                    computedString = ResourceHelper.SyncEventType_FileSystemPathLengthExceeded;
                    break;
                case SyncEventType.MaximumFileSizeExceeded:
                    computedString = ResourceHelper.SyncEventType_MaximumFileSizeExceeded;
                    break;
                case SyncEventType.InvalidCharacters:
                    computedString = ResourceHelper.SyncEventType_InvalidCharacters;
                    break;
                // Takes any value not listed, including later enum members and out-of-range
                // numbers cast to the enum.
                default:
                    computedString = ResourceHelper.SyncEventType_UnknownError;
                    break;
            }
            // The label comes from resources unchanged, with no formatting or placeholder filling.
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
