/*
 * Persists one token container as a single line of JSON in a file at a fixed path. Saving
 * overwrites the file. Reading returns null when the file is absent and otherwise deserializes its
 * first line. Deleting removes the file if it exists. Reads come back as the private
 * TokenContainer, which gives the deserializer a concrete type with setters to fill.
 */
using Mellera.Api4.Wrapper.Converters;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class FileTokenStore : ITokenStore
    {
        private readonly string m_Path;

        public FileTokenStore(string path)
        {
            m_Path = path;
        }

        public async Task SaveAsync(ITokenContainer token, CancellationToken cancellationToken)
        {
            // A StreamWriter opened on a path creates or truncates the file, so only the latest
            // token is kept.
            using (var sw = new StreamWriter(m_Path))
            {
                var json = await JsonConvertHelper.SerializeObjectAsync(token, cancellationToken);
                await sw.WriteLineAsync(json);
            }
        }

        public async Task<ITokenContainer> GetAsync(CancellationToken cancellationToken)
        {
            if (!File.Exists(m_Path))
                return await Task.FromResult<ITokenContainer>(null);

            using (var sr = new StreamReader(m_Path))
            {
                // Only the first line is read, matching the single WriteLineAsync in SaveAsync.
                var value = await sr.ReadLineAsync();
                return await JsonConvertHelper.DeserializeObjectAsync<TokenContainer>(value, cancellationToken);
            }
        }

        public Task DeleteAsync(CancellationToken cancellationToken)
        {
            if (File.Exists(m_Path))
                File.Delete(m_Path);

            return Task.FromResult(0);
        }

        private class TokenContainer : ITokenContainer
        {
            public string IdentityToken { get; set; }

            public string AccessToken { get; set; }

            public long AccessTokenExpiresIn { get; set; }
            public string RefreshToken { get; set; }
            public DateTime Issued { get; set; }
        }
    }
}
