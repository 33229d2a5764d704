/*
 * Converts an IdentityModel TokenResponse into the library's ITokenContainer. It copies the
 * identity, access and refresh tokens and the access-token lifetime into a private container whose
 * setters are used only by its constructor.
 */
using Mellera.Api4.Wrapper.Services;
using System;

namespace IdentityModel.Client
{
    public static class TokenResponseExtensions
    {
        public static ITokenContainer ToTokenContainer(this TokenResponse tokenResponse)
        {
            return new TokenContainer(tokenResponse.IdentityToken, tokenResponse.AccessToken, tokenResponse.ExpiresIn, tokenResponse.RefreshToken);
        }

        /// <summary>
        /// Kept private so callers see it only as ITokenContainer; ToTokenContainer is the one
        /// shown way to build it.
        /// </summary>
        private class TokenContainer : ITokenContainer
        {
            public TokenContainer(string identityToken, string accessToken, long accessTokenExpiresIn, string refreshToken)
            {
                IdentityToken = identityToken;
                AccessToken = accessToken;
                AccessTokenExpiresIn = accessTokenExpiresIn;
                RefreshToken = refreshToken;
            }

            public string IdentityToken { get; private set; }
            public string AccessToken { get; private set; }
            public long AccessTokenExpiresIn { get; private set; }
            public string RefreshToken { get; private set; }
            public DateTime Issued { get; }
        }
    }
}
