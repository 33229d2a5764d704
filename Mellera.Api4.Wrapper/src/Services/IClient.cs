/*
 * Exposes a client's address, identifier, secret and scope as read-only values.
 */
using System;

namespace Mellera.Api4.Wrapper.Services
{
	public interface IClient
	{
		Uri Address { get; }		
		string Id { get; }
		string Secret { get; }
		string Scope { get; }
	}
}
