using System;
using Mellera.Api4.Wrapper.Services;

namespace Mellera.Sync.Common.Dto
{
    /// <summary>
    /// The stored form of the tokens, settable so the JSON reader can fill it.
    /// </summary>
    public class TokenContainer : ITokenContainer
    {
        public string IdentityToken { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public long AccessTokenExpiresIn { get; set; }
        public DateTime Issued { get; set; }
    }
}
