/*
 * Two status codes: an account id mismatch and an unhandled case.
 */
namespace Mellera.Sync.Common.Exceptions
{
    public enum StatusCode
    {
        AccountIdDoesNotMatch,
        Unhandled
    }
}
