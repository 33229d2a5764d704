/*
 * Share authentication methods as bit flags: Password is 1, BankID 2, and both together 3.
 */
using System;

namespace Mellera.Api4.Wrapper.Entities
{
	[Flags]
	public enum ShareAuthMethod
    {
		None = 0,
		Password = 1,
		BankID = 2,
	}
}
