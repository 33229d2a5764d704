/*
 * Copies an IdentityModel TokenResponse's identity, access and refresh tokens and the access-token
 * lifetime into a private ITokenContainer. It also records when the container was created.
 */
using IdentityModel.Client;
using Mellera.Api4.Wrapper.Services;
using System;

namespace Mellera.Api4.Wrapper.Extensions
{
    internal static class TokenResponseExtensions
    {

        public static ITokenContainer ToTokenContainer(this TokenResponse tokenResponse)
        {
            // The arguments follow the constructor's order: identity, access, expires-in, refresh.
            return new TokenContainer(tokenResponse.IdentityToken, tokenResponse.AccessToken, tokenResponse.ExpiresIn, tokenResponse.RefreshToken);
        }

        class TokenContainer : ITokenContainer
        {

            public string IdentityToken { get; private set; }

            public string AccessToken { get; private set; }

            public long AccessTokenExpiresIn { get; private set; }

            public string RefreshToken { get; private set; }

            public DateTime Issued { get; }

            public TokenContainer(string identityToken, string accessToken, long accessTokenExpiresIn, string refreshToken)
            {
                IdentityToken = identityToken;
                AccessToken = accessToken;
                AccessTokenExpiresIn = accessTokenExpiresIn;
                RefreshToken = refreshToken;
                // Issued is local DateTime.Now taken at construction. It marks when the container
                // was built, not a time reported by the token server.
                Issued = DateTime.Now;
            }
        }
    }
}
