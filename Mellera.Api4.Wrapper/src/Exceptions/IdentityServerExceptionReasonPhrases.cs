/*
 * Holds the OAuth error code for a rejected grant as a constant.
 */
namespace Mellera.Api4.Wrapper.Exceptions
{
	static class IdentityServerExceptionReasonPhrases
	{
		public const string InvalidGrant = "invalid_grant";
	}
}
