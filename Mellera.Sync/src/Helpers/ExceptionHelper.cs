/*
 * Maps exceptions from the web service wrapper and the network stack onto SyncEngineException and
 * the engine's own StatusCode values. A null argument throws NullReferenceException at the
 * InnerException check.
 */
using System;
using System.Net;
using System.Net.Http;
using Mellera.Api4.Wrapper.Exceptions;
using Mellera.Sync.Exceptions;
using ApiStatusCode = Mellera.Api4.Wrapper.Exceptions.StatusCode;
using StatusCode = Mellera.Sync.Exceptions.StatusCode;

namespace Mellera.Sync.Helpers
{
    /// <summary>
    /// The conversion is an extension method, so callers write ex.Convert().
    /// </summary>
    internal static class ExceptionHelper
    {
        /// <summary>
        /// Turns any exception into the SyncEngineException shown to the user: a web service
        /// error by its status code, a failed connection as ConnectionError, and wrapped
        /// exceptions by what they wrap.
        /// </summary>
        public static SyncEngineException Convert(this Exception ex)
        {
            // A SyncEngineException is returned unchanged, so converting twice never wraps it
            // again.
            switch (ex)
            {
                case SyncEngineException syncEngineException:
                    return syncEngineException;
                case ApiException apiException:
                    // Keeps the API message and stores the API exception as the inner exception.
                    return new SyncEngineException(ToStatusCode(apiException.StatusCode), apiException.Message, apiException);
                // Both exception types count as ConnectionError, whatever the HTTP status behind
                // them.
                case HttpRequestException _:
                case WebException _:
                    return new SyncEngineException(StatusCode.ConnectionError, ex.Message, ex);
            }

            // Recursion walks the inner chain until a known type matches. For example, a wrapper
            // around an ApiException with InsufficientStorage yields InsufficientStorage, carrying
            // the inner exception's message and not the wrapper's.
            if (ex.InnerException != null)
            {
                return Convert(ex.InnerException);
            }

            // An exception with no matching type and no inner exception becomes Unhandled, with
            // the original kept as the inner exception.
            return new SyncEngineException(StatusCode.Unhandled, ex.Message, ex);
        }

        private static StatusCode ToStatusCode(ApiStatusCode statusCode)
        {
            // The sync and backup variants of the license, product and client-name codes each fold
            // into one engine code. TimeOut counts as ConnectionError, which
            // MainViewModelState.OnSyncError turns into the Offline state.
            switch (statusCode)
            {
                case ApiStatusCode.Unauthorized:
                    return StatusCode.Unauthorized;
                case ApiStatusCode.BruteForceLocked:
                    return StatusCode.BruteForceLocked;
                case ApiStatusCode.AccountLocked:
                    return StatusCode.AccountLocked;
                case ApiStatusCode.InternalServerError:
                    return StatusCode.InternalServerError;
                case ApiStatusCode.ServiceUnavailable:
                    return StatusCode.ServiceUnavailable;
                case ApiStatusCode.InsufficientStorage:
                    return StatusCode.InsufficientStorage;
                case ApiStatusCode.LockedDueToPayment:
                    return StatusCode.LockedDueToPayment;
                case ApiStatusCode.ProxyAuthenticationRequired:
                    return StatusCode.ProxyAuthenticationRequired;
                case ApiStatusCode.ConnectionError:
                case ApiStatusCode.TimeOut:
                    return StatusCode.ConnectionError;
                case ApiStatusCode.OutOfSyncLicense:
                case ApiStatusCode.OutOfBackupLicense:
                    return StatusCode.OutOfLicense;
                case ApiStatusCode.InvalidSyncLicense:
                case ApiStatusCode.InvalidBackupLicense:
                    return StatusCode.LicenseNotFound;
                case ApiStatusCode.DuplicateSyncClientName:
                case ApiStatusCode.DuplicateBackupClientName:
                    return StatusCode.DuplicateClientName;
                case ApiStatusCode.MissingSyncProduct:
                case ApiStatusCode.MissingBackupProduct:
                    return StatusCode.MissingProduct;
                // Any API code not listed here becomes Unhandled, which OnSyncError shows as the
                // Error state.
                default:
                    return StatusCode.Unhandled;
            }
        }
    }
}
