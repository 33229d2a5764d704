/*
 * User states numbered 0 to 7 in order, with None as 0; there is no Flags attribute.
 */
namespace Mellera.Api4.Wrapper.Entities
{
	public enum UserFlags
	{
		None = 0,
		TemporaryUser,
		Disabled,
		Pending,
		LockedDuePayment,
		RequireNewPassword,
		SingleSignOn,
		Reserved,
	}
}
