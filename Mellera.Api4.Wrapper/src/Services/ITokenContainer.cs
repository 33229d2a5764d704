/*
 * Read-only view of one issued token set: identity, access and refresh tokens, the access token's
 * lifetime, and when it was issued.
 */
using System;

namespace Mellera.Api4.Wrapper.Services
{
    public interface ITokenContainer
    {
        string IdentityToken { get; }
        string AccessToken { get; }
        string RefreshToken { get; }
        long AccessTokenExpiresIn { get; }

        System.DateTime Issued { get; }
    }
}
