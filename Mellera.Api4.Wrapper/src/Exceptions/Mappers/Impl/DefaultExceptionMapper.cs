/*
 * Turns an HTTP status and reason phrase into an ApiException with a library StatusCode, without
 * delegating to any other mapper. For Forbidden and BadRequest it also matches the reason phrase
 * exactly and case-sensitively, because one status carries several distinct errors; any other
 * phrase, or a null one, yields Unhandled. A status of 0 stands for no response at all and becomes
 * ConnectionError.
 */
using System.Net;

namespace Mellera.Api4.Wrapper.Exceptions.Mappers.Impl
{
    internal class DefaultExceptionMapper : ExceptionMapperBase
    {
        public override ApiException HttpStatusCodeToException(HttpStatusCode statusCode, string reasonPhrase)
        {
            // The message is built once up front so every branch carries the same status and
            // reason text.
            string message = GetErrorMessage(statusCode, reasonPhrase);
            switch (statusCode)
            {
                case HttpStatusCode.Forbidden:
                    // Example: Forbidden with "Too Many Attempts" gives BruteForceLocked, while
                    // Forbidden with "Access Denied" falls to Unhandled here.
                    switch (reasonPhrase)
                    {
                        case "Account Locked":
                            return new ApiException(message, StatusCode.AccountLocked);

                        case "Too Many Attempts":
                            return new ApiException(message, StatusCode.BruteForceLocked);

                        case "Locked Due To Payment":
                            return new ApiException(message, StatusCode.LockedDueToPayment);

                        default:
                            return new ApiException(message, StatusCode.Unhandled);
                    }

                case HttpStatusCode.BadRequest:
                    switch (reasonPhrase)
                    {
                        case "Missing Backup Product":
                            return new ApiException(message, StatusCode.MissingBackupProduct);

                        case "Missing Sync Product":
                            return new ApiException(message, StatusCode.MissingSyncProduct);

                        case "Invalid Backup License":
                            return new ApiException(message, StatusCode.InvalidBackupLicense);

                        case "Invalid Sync License":
                            return new ApiException(message, StatusCode.InvalidSyncLicense);

                        default:
                            return new ApiException(message, StatusCode.Unhandled);
                    }

                case HttpStatusCode.ServiceUnavailable:
                    return new ApiException(message, StatusCode.ServiceUnavailable);

                case HttpStatusCode.InternalServerError:
                    return new ApiException(message, StatusCode.InternalServerError);

                case HttpStatusCode.ProxyAuthenticationRequired:
                    return new ApiException(message, StatusCode.ProxyAuthenticationRequired);

                case HttpStatusCode.Unauthorized:
                    return new ApiException(message, StatusCode.Unauthorized);

                // 402 maps to the same LockedDueToPayment code as Forbidden with "Locked Due To
                // Payment", so callers see one code for both.
                case HttpStatusCode.PaymentRequired:
                    return new ApiException(message, StatusCode.LockedDueToPayment);

                // HttpStatusCode has no member for these, so CustomHttpStatusCodes names them: 423
                // is Locked and 507 is Insufficient Storage.
                case CustomHttpStatusCodes.Locked:
                    return new ApiException(message, StatusCode.FileLocked);

                // Status 0 is what UserInfoResponseToException passes when the identity call got
                // no HTTP response.
                case 0:
                    return new ApiException(message, StatusCode.ConnectionError);

                case CustomHttpStatusCodes.InsufficientStorage:
                    return new ApiException(message, StatusCode.InsufficientStorage);

                // Any other status, Not Found and Conflict included, ends as Unhandled.
                default:
                    return new ApiException(message, StatusCode.Unhandled);
            }
        }
    }
}
