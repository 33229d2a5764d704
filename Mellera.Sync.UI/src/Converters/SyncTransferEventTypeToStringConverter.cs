/*
 * Maps a TransferEventType value to its display text from the resource strings. Each of the ten
 * listed members reads a matching TransferEventTypeText_ resource. Unlike the SyncEventType
 * converters, this one has no default text. An unlisted value, null or a wrong type is logged and
 * produces an empty string instead of escaping the method.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;
using log4net;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.Entities;

namespace Mellera.Sync.UI.Converters
{
    class SyncTransferEventTypeToStringConverter : IValueConverter
    {
        /// <summary>
        /// Used only by the catch block to record values that could not be converted.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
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
            // Returned when anything inside the try throws, so the view shows blank text instead
            // of failing.
            var computedString = string.Empty;
            try
            {
                // Null throws NullReferenceException and a differently typed value throws
                // InvalidCastException; both land in the catch below.
                var eventType = (TransferEventType)value;
                switch (eventType)
                {
                    // Ten cases: a Local and a Remote variant each for create, update, delete,
                    // rename and move.
                    case TransferEventType.LocalCreate:
                        computedString = ResourceHelper.TransferEventTypeText_LocalCreate;
                        break;
                    case TransferEventType.RemoteCreate:
                        computedString = ResourceHelper.TransferEventTypeText_RemoteCreate;
                        break;
                    case TransferEventType.LocalUpdate:
                        computedString = ResourceHelper.TransferEventTypeText_LocalUpdate;
                        break;
                    case TransferEventType.RemoteUpdate:
                        computedString = ResourceHelper.TransferEventTypeText_RemoteUpdate;
                        break;
                    case TransferEventType.LocalDelete:
                        computedString = ResourceHelper.TransferEventTypeText_LocalDelete;
                        break;
                    case TransferEventType.RemoteDelete:
                        computedString = ResourceHelper.TransferEventTypeText_RemoteDelete;
                        break;
                    case TransferEventType.LocalRename:
                        computedString = ResourceHelper.TransferEventTypeText_LocalRename;
                        break;
                    case TransferEventType.RemoteRename:
                        computedString = ResourceHelper.TransferEventTypeText_RemoteRename;
                        break;
                    case TransferEventType.LocalMove:
                        computedString = ResourceHelper.TransferEventTypeText_LocalMove;
                        break;
                    case TransferEventType.RemoteMove:
                        computedString = ResourceHelper.TransferEventTypeText_RemoteMove;
                        break;
                    default:
                        // Thrown inside the try on purpose of flow: it is caught below, logged
                        // with the value, and the empty text is returned.
                        throw new ArgumentException(string.Format("No implementation for type {0}", eventType));
                }
            }
            catch (Exception ex)
            {
                // The null-conditional keeps a null value from raising a second exception while
                // the message is built.
                Logger.Error(String.Format("Colud not convert event type of type [{0}].", value?.ToString()), ex);
            }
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
