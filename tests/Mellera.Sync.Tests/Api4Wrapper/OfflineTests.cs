/*
 * Exercises the API wrapper with no network at all. JSON is deserialized through JsonConvertHelper
 * and checked field by field. The exception mappers are fed status codes and reason phrases.
 * CachingFilesService is wrapped around a counting fake to see which calls get through, and
 * FileTokenStore is round-tripped through a temporary file. Each test builds its own objects, so
 * none depends on another or on their order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.Client;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Exceptions;
using Mellera.Api4.Wrapper.Exceptions.Mappers.Impl;
using Mellera.Api4.Wrapper.Extensions;
using Mellera.Api4.Wrapper.Services;
using Mellera.Api4.Wrapper.Services.Caching;
using Mellera.Api4.Wrapper.Services.Impl;
using Xunit;

namespace Mellera.Sync.Tests.Api4Wrapper
{
    /// <summary>What the wrapper does without a server: reading the server's shapes, mapping errors, caching, keeping tokens.</summary>
    public class OfflineTests
    {
        [Fact]
        public async Task PoliciesConvertedFromXmlAreRead()
        {
            // Numbers arrive both as JSON numbers (50) and as quoted strings ("100", "2048"); the
            // asserts require the quoted values to come out as the integers 100 and 2048.
            var sync = await JsonConvertHelper.DeserializeObjectAsync<SyncPolicy>(
                "{\"BlackList\":{\"Files\":{\"File\":[\"*.tmp\",\"~*\"]},\"Dirs\":{\"Dir\":[]}},\"DefaultUploadLimit\":50,\"MaxUploadLimit\":\"100\",\"MaxUploadFileSize\":\"2048\"}");
            Assert.Equal(new[] { "*.tmp", "~*" }, sync.BlackList.Files.File);
            Assert.Equal(100, sync.MaxUploadLimit);
            Assert.Equal(2048, sync.MaxUploadFileSize);

            // The "@type" value "Mac" becomes PlatformType.Mac and "Hidden":"true" becomes a true
            // bool. A lone "Days":"30" becomes the one-element array [30], and MaxUploadSpeed is
            // read from a string while MaxDownloadSpeed is read from a number.
            var backup = await JsonConvertHelper.DeserializeObjectAsync<BackupPolicy>(
                "{\"Blacklist\":{\"AbsolutePaths\":[{\"@type\":\"Mac\",\"AbsolutePath\":[\"/tmp\"]}],\"Hidden\":\"true\",\"System\":false}," +
                "\"AutomaticDelete\":{\"IsEnabledDefaultValue\":\"false\",\"AvailibleSettings\":{\"Days\":\"30\"}},\"MaxUploadSpeed\":\"10\",\"MaxDownloadSpeed\":20}");
            Assert.Equal(PlatformType.Mac, backup.Blacklist.AbsolutePaths.Single().Type);
            Assert.True(backup.Blacklist.Hidden);
            Assert.False(backup.Blacklist.System);
            Assert.Equal(new[] { 30 }, backup.AutomaticDelete.AvailibleSettings.Days);
            Assert.Equal(10, backup.MaxUploadSpeed);
            Assert.Equal(20, backup.MaxDownloadSpeed);

            // A list may mix a quoted and a plain number: ["7",14] reads as [7, 14].
            var days = await JsonConvertHelper.DeserializeObjectAsync<AvailibleSettings>("{\"Days\":[\"7\",14]}");
            Assert.Equal(new[] { 7, 14 }, days.Days);
        }

        [Fact]
        public async Task TheCompactTreeAndTheFileEntriesAreRead()
        {
            // The directory's id is reused as the file's D value, so the DirectoryId assert can
            // compare against it.
            var dir = Guid.NewGuid();
            // The asserts tie the one-letter keys to properties: N to Name, D to DirectoryId and S
            // to Size.
            var root = await JsonConvertHelper.DeserializeObjectAsync<Root>(
                "{\"Dirs\":[{\"I\":\"" + dir + "\",\"P\":\"" + Guid.Empty + "\",\"N\":\"Home\"}],\"Files\":[{\"I\":\"" + Guid.NewGuid() + "\",\"D\":\"" + dir + "\",\"S\":5,\"N\":\"a.txt\"}]}");
            Assert.Equal("Home", root.Dirs.Single().Name);
            Assert.Equal(dir, root.Files.Single().DirectoryId);
            Assert.Equal(5, root.Files.Single().Size);

            var md5 = Guid.NewGuid();
            // Lower-case keys fill SGPathFile; the md5 GUID string must come back equal to the
            // Guid it was written from.
            var file = await JsonConvertHelper.DeserializeObjectAsync<SGPathFile>("{\"id\":\"" + dir + "\",\"name\":\"Home\",\"md5\":\"" + md5 + "\",\"path\":\"/Home\"}");
            Assert.Equal(md5, file.Md5);
            Assert.Equal("/Home", file.Path);

            // A file name with a space survives unchanged, and flags is a plain integer.
            var metadata = await JsonConvertHelper.DeserializeObjectAsync<FileMetadata>("{\"fileName\":\"a b.txt\",\"flags\":4}");
            Assert.Equal("a b.txt", metadata.FileName);
            Assert.Equal(4, metadata.Flags);
        }

        /// <summary>
        /// The reason phrase decides between codes that share a status: 400 with "Invalid Sync
        /// License" gives InvalidSyncLicense, while 400 with "Bad Request" falls to Unhandled.
        /// Status 0 with a null reason gives ConnectionError.
        /// </summary>
        [Theory]
        [InlineData(400, "Invalid Sync License", StatusCode.InvalidSyncLicense)]
        [InlineData(400, "Bad Request", StatusCode.Unhandled)]
        [InlineData(403, "Too Many Attempts", StatusCode.BruteForceLocked)]
        [InlineData(402, "Payment Required", StatusCode.LockedDueToPayment)]
        [InlineData(423, "Locked", StatusCode.FileLocked)]
        [InlineData(507, "Insufficient Storage", StatusCode.InsufficientStorage)]
        [InlineData(0, null, StatusCode.ConnectionError)]
        public void TheDefaultMapperReadsStatusAndReasonPhrase(int status, string reason, StatusCode expected)
        {
            // The int from InlineData is cast to HttpStatusCode, which lets 0, not a real HTTP
            // status, be passed in.
            Assert.Equal(expected, new DefaultExceptionMapper().HttpStatusCodeToException((HttpStatusCode)status, reason).StatusCode);
        }

        /// <summary>
        /// A mapper built around another tries its own rules first and hands any unmatched reply to
        /// the inner one. 403 "Account Locked" is not a files rule, so only the default mapper
        /// behind it yields AccountLocked.
        /// </summary>
        [Fact]
        public void SpecificMappersComeFirstAndFallBackToTheDefault()
        {
            var files = new FilesExceptionMapper(new DefaultExceptionMapper());
            Assert.Equal(StatusCode.FileNotFound, files.HttpStatusCodeToException(HttpStatusCode.NotFound, "Not Found").StatusCode);
            Assert.Equal(StatusCode.FileAccessDenied, files.HttpStatusCodeToException(HttpStatusCode.Forbidden, "Access Denied").StatusCode);
            Assert.Equal(StatusCode.AccountLocked, files.HttpStatusCodeToException(HttpStatusCode.Forbidden, "Account Locked").StatusCode);
            // The move call's mapper has no fallback.
            Assert.Equal(StatusCode.Unhandled, new FilesExceptionMapper().HttpStatusCodeToException(HttpStatusCode.Forbidden, "Account Locked").StatusCode);

            // The sync-clients mapper splits status 400 by reason phrase into three distinct
            // codes.
            var clients = new SyncClientsExceptionMapper(new DefaultExceptionMapper());
            Assert.Equal(StatusCode.OutOfSyncLicense, clients.HttpStatusCodeToException(HttpStatusCode.BadRequest, "Out Of Licenses").StatusCode);
            Assert.Equal(StatusCode.DuplicateSyncClientName, clients.HttpStatusCodeToException(HttpStatusCode.BadRequest, "Duplicate Client Name").StatusCode);
            Assert.Equal(StatusCode.MissingSyncProduct, clients.HttpStatusCodeToException(HttpStatusCode.BadRequest, "Missing Sync Product").StatusCode);
        }

        /// <summary>
        /// IdentityExceptionMapper reads the token reply rather than a bare status. A reply whose
        /// body carries the protocol error invalid_grant maps to Unauthorized. A reply built from
        /// an exception, with no HTTP response behind it, maps to ConnectionError.
        /// </summary>
        [Fact]
        public async Task AnIdentityReplyMapsByItsProtocolErrorOrByItsMissingResponse()
        {
            // A real 400 with a JSON OAuth error body, which IdentityModel parses as a protocol
            // error.
            var reply = new HttpResponseMessage(HttpStatusCode.BadRequest)
            {
                Content = new StringContent("{\"error\":\"invalid_grant\"}", Encoding.UTF8, "application/json")
            };
            var rejected = await ProtocolResponse.FromHttpResponseAsync<TokenResponse>(reply);
            Assert.Equal(StatusCode.Unauthorized, new IdentityExceptionMapper().UserInfoResponseToException(rejected).StatusCode);

            var unreachable = ProtocolResponse.FromException<TokenResponse>(new HttpRequestException("down"));
            Assert.Equal(StatusCode.ConnectionError, new IdentityExceptionMapper().UserInfoResponseToException(unreachable).StatusCode);
        }

        [Fact]
        public async Task TheCachingFilesServiceAnswersFromItsCacheUntilAChangeDropsTheEntry()
        {
            var inner = new CountingFilesService();
            // Two caches with a one-minute lifetime, one for listings and one for single entries.
            // The test finishes well inside that time, so only the invalidating calls make the
            // inner service be asked again.
            IFilesService files = new CachingFilesService(inner, new DefaultCache<IEnumerable<SGFile>>(TimeSpan.FromMinutes(1)), new DefaultCache<SGPathFile>(TimeSpan.FromMinutes(1)));
            var id = Guid.NewGuid();

            await files.GetFileAsync(id);
            await files.GetFileAsync(id);
            // The second get by the same id is answered from the cache, so the inner service was
            // asked once.
            Assert.Equal(1, inner.Gets);

            // A move, and below a delete, each drop the cached entry, so the next get by id goes
            // through again: 2, then 3.
            await files.MovePathAsync(id, Guid.NewGuid(), "b");
            await files.GetFileAsync(id);
            Assert.Equal(2, inner.Gets);

            await files.DeletePathAsync(id);
            await files.GetFileAsync(id);
            Assert.Equal(3, inner.Gets);

            // Entries by path and the listings go too, with a delete, a move and a new folder.
            await files.GetFileAsync("/a");
            await files.GetFolderContent("/");
            await files.DeletePathAsync(id);
            await files.GetFileAsync("/a");
            await files.GetFolderContent("/");
            await files.MovePathAsync(id, Guid.NewGuid(), "b");
            await files.GetFolderContent("/");
            await files.CreateFolderAsync(new FolderMetadata());
            await files.GetFolderContent("/");
            // The path "/a" reached the inner service twice, before and after the delete, adding
            // to the 3 gets by id to make 5. The listing of "/" reached it four times: once at the
            // start and once after each of the delete, the move and the folder creation.
            Assert.Equal(5, inner.Gets);
            Assert.Equal(4, inner.Listings);
        }

        [Fact]
        public async Task TheFileTokenStoreKeepsTheLastTokenUntilDeleted()
        {
            // A fresh GUID-named file in the temp directory, so the store starts with nothing and
            // returns null.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".token");
            ITokenStore store = new FileTokenStore(path);
            Assert.Null(await store.GetAsync());

            var reply = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"access_token\":\"a1\",\"refresh_token\":\"r1\",\"id_token\":\"i1\",\"expires_in\":60}", Encoding.UTF8, "application/json")
            };
            // expires_in 60 becomes AccessTokenExpiresIn; Issued must later come back identical to
            // this container's value and within a minute of now.
            var token = Mellera.Api4.Wrapper.Extensions.TokenResponseExtensions.ToTokenContainer(await ProtocolResponse.FromHttpResponseAsync<TokenResponse>(reply));
            await store.SaveAsync(token);

            // A second store on the same path reads back what the first wrote, so the token lives
            // in the file and not only in the first object.
            var read = await ((ITokenStore)new FileTokenStore(path)).GetAsync();
            Assert.Equal("a1", read.AccessToken);
            Assert.Equal("r1", read.RefreshToken);
            Assert.Equal("i1", read.IdentityToken);
            Assert.Equal(60, read.AccessTokenExpiresIn);
            Assert.Equal(token.Issued, read.Issued);
            Assert.True(DateTime.Now - read.Issued < TimeSpan.FromMinutes(1));

            // After DeleteAsync the store returns null again, as it did before anything was saved.
            await store.DeleteAsync();
            Assert.Null(await store.GetAsync());
        }

        /// <summary>
        /// Fake inner service that only counts calls. The get by path routes through the get by id,
        /// so both kinds land in Gets, and only listings by path are counted.
        /// </summary>
        class CountingFilesService : IFilesService
        {
            /// <summary>
            /// Read by the caching test: Gets counts gets by id and by path, and Listings counts
            /// listings by path.
            /// </summary>
            public int Gets, Listings;

            public Task<SGPathFile> GetFileAsync(Guid id, CancellationToken cancellationToken = default)
            {
                Gets++;
                return Task.FromResult(new SGPathFile { Id = id });
            }

            /// <summary>
            /// Counts as a get through the overload by id, with an empty id.
            /// </summary>
            public Task<SGPathFile> GetFileAsync(string path, CancellationToken cancellationToken = default) => GetFileAsync(Guid.Empty, cancellationToken);
            public Task DeletePathAsync(Guid id, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public Task DeletePathAsync(Guid id, int version, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public Task MovePathAsync(Guid id, Guid parentId, string name, MoveMode mode = MoveMode.None, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public Task<SGPathFile> CreateFolderAsync(FolderMetadata metadata, CancellationToken cancellationToken = default) => Task.FromResult(new SGPathFile());
            /// <summary>
            /// Throws NotSupportedException; the caching test lists only by path.
            /// </summary>
            public Task<IEnumerable<SGFile>> GetFolderContent(Guid id, CancellationToken cancellationToken = default) => throw new NotSupportedException();
            public Task<IEnumerable<SGFile>> GetFolderContent(string path, CancellationToken cancellationToken = default)
            {
                Listings++;
                // An empty listing is enough, because only the number of calls is checked.
                return Task.FromResult<IEnumerable<SGFile>>(new SGFile[0]);
            }
            public void Abort() { }
        }
    }
}
