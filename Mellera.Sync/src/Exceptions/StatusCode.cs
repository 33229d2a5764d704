/*
 * Error categories for sync failures, covering connectivity, authentication and lockouts,
 * licensing and account state, storage, server errors and metadata consistency; values are
 * implicit, so they follow declaration order from zero.
 */
namespace Mellera.Sync.Exceptions
{
    public enum StatusCode
    {
        ConnectionError,
        Unauthorized,
        AccountLocked,
        BruteForceLocked,
        ServiceUnavailable,
        InsufficientStorage,
        Unhandled,
        OutOfLicense,
        LicenseNotFound,
        DuplicateClientName,
        MissingProduct,
        ProxyAuthenticationRequired,
        LockedDueToPayment,
        AccountHasExpired,
        ConstraintError,
        InternalServerError,
        MetadataCorrupted,
        ItemDataModifiedConcurrently
    }
}
