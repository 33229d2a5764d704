/*
 * Runs the wrapper's services end to end against the HTTP server that ServerFixture starts, which
 * xUnit shares across all tests of this class. Each test signs in through its own Session, an
 * IClient whose address is the server's base URI. It then points ServiceOptions.BaseUri at the API
 * address named in the identity token, and Api<T> builds services by reflection from the session's
 * identity service, token store and options. Stub posts to the server's stub routes to change its
 * state, and folder and file names carry fresh GUIDs so tests on the shared server do not collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IdentityModel.Client;
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Exceptions;
using Mellera.Api4.Wrapper.Extensions;
using Mellera.Api4.Wrapper.Services;
using Mellera.Api4.Wrapper.Services.Impl;
using Xunit;

namespace Mellera.Sync.Tests.Api4Wrapper
{
    /// <summary>The wrapper's jobs against the web service stand-in, reached only through IClient.Address and ServiceOptions.BaseUri.</summary>
    public class ServerTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Sent in the authorize request and given again when the code is exchanged, as OAuth
        /// requires the same redirect URI in both.
        /// </summary>
        private const string RedirectUri = "oob://localhost/mellera.webview.sync";

        private readonly ServerFixture m_Server;

        /// <summary>
        /// xUnit passes the one ServerFixture of this class to every test instance.
        /// </summary>
        public ServerTests(ServerFixture server)
        {
            m_Server = server;
        }

        [Fact]
        public async Task SignInByPasswordStoresTheTokenAndNamesTheApiAddress()
        {
            var s = new Session(m_Server);
            // Before sign-in the in-memory store is empty, so asking for the identity token
            // returns null rather than failing.
            Assert.Null(await s.Identity.GetIdentityTokenAsync());
            // A wrong password throws ApiException with Unauthorized, and passing "unknown" to
            // GetIdentityTokenAsync is refused the same way.
            var refused = await Assert.ThrowsAsync<ApiException>(() => s.Identity.AuthenticateAsync(ServerFixture.User, "wrong"));
            Assert.Equal(StatusCode.Unauthorized, refused.StatusCode);
            Assert.Equal(StatusCode.Unauthorized, (await Assert.ThrowsAsync<ApiException>(() => s.Identity.GetIdentityTokenAsync("unknown"))).StatusCode);
            // The failed attempts stored no access token.
            Assert.Null(await s.Identity.GetAccessTokenAsync());

            await s.Identity.AuthenticateAsync(ServerFixture.User, ServerFixture.Password);

            Assert.NotNull(await s.Identity.GetAccessTokenAsync());
            var who = await s.Identity.GetIdentityTokenAsync();
            // The token names the API address, here the server's own base URI, which the test then
            // sets as ServiceOptions.BaseUri.
            Assert.Equal(m_Server.BaseUri.AbsoluteUri, who.WebUrlApi);
            s.Options.BaseUri = new Uri(who.WebUrlApi);
            // The identity token's Subject must equal the user Id that the users service returns.
            Assert.Equal(who.Subject, (await Api<UsersService>(s).GetMeAsync(default)).Id);
        }

        [Fact]
        public async Task SignInByCodeTakesTheCodeFromTheFormPostPage()
        {
            var s = new Session(m_Server);
            // The URL and the reading of the form_post page as Mellera.Sync.UI's DialogManager and Login window do it.
            var url = new RequestUrl(new Uri(m_Server.BaseUri, "connect/authorize").AbsoluteUri).CreateAuthorizeUrl("winsync", "code",
                "api4 openid api4.settings offline_access", RedirectUri, "random_state", "random_nonce", ServerFixture.User, prompt: "login", responseMode: "form_post");
            AuthorizeResponse authorize;
            using (var browser = new HttpClient())
            {
                // The login page's hidden fields carry the request along; the user name and
                // password are added before it is posted back.
                var form = Inputs(await browser.GetStringAsync(url));
                form["username"] = ServerFixture.User;
                form["password"] = ServerFixture.Password;
                var reply = await browser.PostAsync(new Uri(m_Server.BaseUri, "connect/authorize"), new FormUrlEncodedContent(form));
                var page = await reply.Content.ReadAsStringAsync();
                // The hidden fields of the form_post page are joined into a query string, so
                // AuthorizeResponse can parse the code and state out of it.
                authorize = new AuthorizeResponse("?" + string.Join("&", Inputs(page).Select(p => p.Key + "=" + p.Value)));
            }
            // The state sent in the URL comes back unchanged.
            Assert.Equal("random_state", authorize.State);
            // The wrapper's own authorize URL carries a new state each time.
            Assert.NotEqual(new AuthorizeResponse(s.Identity.CreateAuthorizeUrl(RedirectUri, ServerFixture.User)).State,
                new AuthorizeResponse(s.Identity.CreateAuthorizeUrl(RedirectUri, ServerFixture.User)).State);

            // The code is exchanged with the same redirect URI that requested it.
            await s.Identity.AuthenticateAuthorizationCodeAsync(authorize.Code, RedirectUri);

            s.Options.BaseUri = new Uri((await s.Identity.GetIdentityTokenAsync()).WebUrlApi);
            Assert.Equal(ServerFixture.User, (await Api<UsersService>(s).GetMeAsync(default)).Username);
        }

        [Fact]
        public async Task AnExpiredAccessTokenIsRefreshedAndTheCallRepeated()
        {
            var s = await SignIn();
            // Seven known bytes, so a ranged read can be checked exactly.
            var data = new byte[] { 1, 2, 3, 4, 5, 6, 7 };
            var file = await Api<UploadService>(s).MultipartUploadAsync(new MemoryStream(data), NewFile(await Home(s), data.Length), default);
            var before = await s.Tokens.GetAsync();
            // The stored token is swapped for a copy dated a minute earlier that keeps the same
            // refresh token.
            await s.Tokens.SaveAsync(new AgedToken(before, before.RefreshToken));
            // Together with the aged token, the expire-token stub route sets up the refresh that
            // the assertions below check.
            await Stub("expire-token");

            // The ranged download goes through ServiceBase.SendAsync, which must send a new request after the refresh.
            Assert.Equal(new byte[] { 3, 4, 5 }, Read(await Api<DownloadService>(s).GetFileAsync(file.Id, 0, 2, 3, default)));

            // Both the access and the refresh token changed, so the store now holds the refreshed
            // pair.
            var after = await s.Tokens.GetAsync();
            Assert.NotEqual(before.AccessToken, after.AccessToken);
            Assert.NotEqual(before.RefreshToken, after.RefreshToken);
        }

        [Fact]
        public async Task AFailedRefreshLeavesTheStoredTokenAndReportsUnauthorized()
        {
            var s = await SignIn();
            // The refresh token is replaced by one the server does not know, so the refresh must
            // be refused.
            await s.Tokens.SaveAsync(new AgedToken(await s.Tokens.GetAsync(), "unknown"));
            await Stub("expire-token");

            var e = await Assert.ThrowsAsync<ApiException>(() => Api<UsersService>(s).GetMeAsync(default));

            Assert.Equal(StatusCode.Unauthorized, e.StatusCode);
            // The failed refresh wrote nothing back: the store still holds the unknown refresh
            // token.
            Assert.Equal("unknown", (await s.Tokens.GetAsync()).RefreshToken);
        }

        [Fact]
        public async Task UserAndSettingsAreRead()
        {
            var s = await SignIn();
            ISettingsService settings = Api<SettingsService>(s);

            Assert.Equal(ServerFixture.User, (await Api<UsersService>(s).GetMeAsync(default)).Username);
            var home = await settings.GetHomeRootFolder();
            var team = await settings.GetCommonRootFolder();
            // Home and team roots are distinct folders, and the team root has an absolute path.
            Assert.NotEqual(home.Id, team.Id);
            Assert.StartsWith("/", team.Path);
            Assert.StartsWith(m_Server.BaseUri.AbsoluteUri, (await settings.GetWebUrlsAsync()).SyncManagementUrl);

            var storage = await settings.GetStorageAsync();
            await Api<UploadService>(s).MultipartUploadAsync(new MemoryStream(new byte[1000]), NewFile(home, 1000), default);
            // Uploading 1000 bytes raises Used by exactly 1000.
            Assert.Equal(storage.Used + 1000, (await settings.GetStorageAsync()).Used);

            var trial = await settings.GetSubscriptionAsync();
            Assert.True(trial.IsTrial);
            // Unless switched, the account is a trial whose expiry has already passed.
            Assert.True(trial.Expires < DateTime.Now);
            // The stub switches the account to paid; the finally sets it back so other tests on
            // the shared server see the trial again.
            await Stub("subscription?paid=true");
            try
            {
                var paid = await settings.GetSubscriptionAsync();
                Assert.False(paid.IsTrial);
                Assert.True(paid.Expires > DateTime.Now);
            }
            finally
            {
                await Stub("subscription?paid=false");
            }
        }

        [Fact]
        public async Task FoldersAndFilesAreCreatedListedMovedRenamedAndDeleted()
        {
            var s = await SignIn();
            IFilesService files = Api<FilesService>(s);
            var home = await Home(s);
            // A short unique name, so folders from other tests or runs on the same server do not
            // clash.
            var name = "Folder " + Guid.NewGuid().ToString("N").Substring(0, 8);

            // The returned folder carries an Md5, and its path is the home path plus the name.
            var folder = await files.CreateFolderAsync(new FolderMetadata { ParentId = home.Id, Name = name, Attributes = 16 });
            Assert.True(folder.Md5.HasValue);
            Assert.Equal(home.Path + "/" + name, folder.Path);
            var sub = await files.CreateFolderAsync(new FolderMetadata { ParentId = folder.Id, Name = "sub" });
            var doc = await Api<UploadService>(s).MultipartUploadAsync(new MemoryStream(new byte[] { 42 }), NewFile(folder, 1, "a b.txt"), default);
            // The listing is asserted in this order: the file, then the subfolder.
            Assert.Equal(new[] { "a b.txt", "sub" }, (await files.GetFolderContent(folder.Id)).Select(f => f.Name));
            Assert.Equal(sub.Id, (await files.GetFileAsync(folder.Path + "/sub")).Id);

            // The first move takes sub to the home folder under a new name; the second keeps the
            // file in its folder and only renames it.
            await files.MovePathAsync(sub.Id, home.Id, name + " moved");
            await files.MovePathAsync(doc.Id, folder.Id, "renamed.txt");

            Assert.Equal(home.Path + "/" + name + " moved", (await files.GetFileAsync(sub.Id)).Path);
            Assert.Equal(new[] { "renamed.txt" }, (await files.GetFolderContent(folder.Path)).Select(f => f.Name));
            // In the compact tree from home, the only directory with an empty parent is home
            // itself. Directories carry the same Md5 that CreateFolderAsync returned, and files
            // name their directory.
            var tree = await Api<InternalClientService>(s).GetFileListAsync(home.Id, default);
            var root = tree.Dirs.Single(d => d.ParentId == Guid.Empty);
            Assert.Equal(home.Id, root.Id);
            Assert.Equal(folder.Md5.Value, tree.Dirs.Single(d => d.Id == folder.Id).Md5);
            Assert.Equal(folder.Id, tree.Files.Single(f => f.Id == doc.Id).DirectoryId);
            Assert.Contains((await Api<InternalClientService>(s).GetDirectoryListAsync(home.Id, default)).Dirs, d => d.Id == sub.Id && d.ParentId == home.Id);

            // Deleting the folder also removes the file inside it; sub was moved out earlier, so
            // it is deleted on its own.
            await files.DeletePathAsync(folder.Id);
            await files.DeletePathAsync(sub.Id);
            foreach (var gone in new[] { folder.Id, sub.Id, doc.Id })
                Assert.Equal(StatusCode.FileNotFound, (await Assert.ThrowsAsync<ApiException>(() => files.GetFileAsync(gone))).StatusCode);
        }

        [Fact]
        public async Task SimpleAndResumableUploadsDownloadWholeAndByRange()
        {
            var s = await SignIn();
            IUploadService upload = Api<UploadService>(s);
            IDownloadService download = Api<DownloadService>(s);
            var home = await Home(s);
            // 10000 bytes in a varying pattern, so a misplaced chunk or range would change the
            // compared contents.
            var data = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7 + i / 256)).ToArray();

            var simple = await upload.MultipartUploadAsync(new MemoryStream(data), NewFile(home, data.Length));

            // Chunks of up to 4000 bytes each start at the last reported Progress, 0 at first. The
            // offsets therefore run 0, 4000, 8000, and the last chunk is 2000 bytes.
            var session = await upload.StartResumableAsync(NewFile(home, data.Length));
            var progress = new List<long>();
            UploadResult result;
            do
            {
                var offset = progress.LastOrDefault();
                result = await upload.UploadChunkAsync(session, new MemoryStream(data, (int)offset, (int)Math.Min(4000, data.Length - offset)), offset, data.Length);
                progress.Add(result.Progress);
                // While Metadata is null the upload is unfinished, and the resumable status must
                // equal the progress just reported.
                if (result.Metadata == null)
                    Assert.Equal(result.Progress, await upload.GetResumableStatusAsync(session));
            } while (result.Metadata == null);
            // Metadata arrived only with the third chunk, so the loop ran three times.
            Assert.Equal(new long[] { 4000, 8000, 10000 }, progress);

            Assert.Equal(data, Read(await download.GetFileAsync(simple.Id)));
            Assert.Equal(data, Read(await download.GetFileAsync(result.Metadata.Id)));
            // Offset 5000 and length 3000 return the bytes from 5000 up to 8000.
            Assert.Equal(data.Skip(5000).Take(3000), Read(await download.GetFileAsync(result.Metadata.Id, 0, 5000, 3000)));

            // After AbortResumableAsync the session is gone, so a chunk sent to it fails with
            // UploadNotFound.
            var aborted = await upload.StartResumableAsync(NewFile(home, 10));
            await upload.AbortResumableAsync(aborted);
            var e = await Assert.ThrowsAsync<ApiException>(() => upload.UploadChunkAsync(aborted, new MemoryStream(new byte[10]), 0, 10));
            Assert.Equal(StatusCode.UploadNotFound, e.StatusCode);
        }

        [Fact]
        public async Task AShareIsCreatedChangedAndRemoved()
        {
            var s = await SignIn();
            IFileShareService shares = Api<FileSharesService>(s);
            var home = await Home(s);
            var folder = await Api<FilesService>(s).CreateFolderAsync(new FolderMetadata { ParentId = home.Id, Name = "Shared " + Guid.NewGuid().ToString("N") }, default);

            // A share created by id alone has a URL under the server's address and no upload
            // notification emails.
            var share = await shares.CreateShareByIdAsync(folder.Id);
            Assert.StartsWith(m_Server.BaseUri.AbsoluteUri, share.Url);
            Assert.Empty(share.UploadNotificationEmails);
            // The expiry is given in UTC and compared after ToUniversalTime, so the check holds
            // whatever kind the reply's date is read as.
            var until = new DateTime(2030, 1, 31, 22, 59, 59, DateTimeKind.Utc);
            await shares.UpdateShareAsync(share.Id, new UpdateShareRequest
            {
                AccessLimit = 5, AccessUntil = until, AllowUpload = true, AuthMethod = ShareAuthMethod.Password, Password = "pw",
                Message = string.Empty, SentToEmails = new string[0], UploadNotificationEmails = new[] { "a@example.com" }
            });

            var changed = await shares.GetShareAsync(share.Id);
            Assert.Equal(5, changed.AccessLimit);
            Assert.Equal(until, changed.AccessUntil.ToUniversalTime());
            Assert.Equal("pw", changed.Password);
            Assert.Equal(new[] { "a@example.com" }, changed.UploadNotificationEmails);

            // A second share on the same folder gets a new Id, and AccessUntil = DateTime.MinValue
            // is accepted.
            var second = await shares.CreateShareAsync(new CreateShareRequest { FileId = folder.Id, AccessLimit = 2, AccessUntil = DateTime.MinValue });
            Assert.NotEqual(share.Id, second.Id);
            Assert.Equal(2, second.AccessLimit);

            await shares.DeleteShareAsync(share.Id);
            // Once deleted, the share lookup fails with FileShareNotFound.
            Assert.Equal(StatusCode.FileShareNotFound, (await Assert.ThrowsAsync<ApiException>(() => shares.GetShareAsync(share.Id))).StatusCode);
        }

        [Fact]
        public async Task RegisteringASyncClientIsRefusedForWantOfLicences()
        {
            var s = await SignIn();
            ISyncClientsService clients = Api<SyncClientsService>(s);

            // The account has no sync licences, so registering fails with OutOfSyncLicense, and
            // the list afterwards is empty with 0 licences available.
            var e = await Assert.ThrowsAsync<ApiException>(() => clients.RegisterClientAsync(Guid.NewGuid(), Environment.MachineName));

            Assert.Equal(StatusCode.OutOfSyncLicense, e.StatusCode);
            var all = await clients.GetClientsAsync();
            Assert.Empty(all.Clients);
            Assert.Equal(0, all.AvailableLicenses);
        }

        [Fact]
        public async Task SyncPolicyAndInfoAreRead()
        {
            var s = await SignIn();
            ISyncClientsService clients = Api<SyncClientsService>(s);

            var policy = await clients.GetPolicyAsync();
            // The blacklist includes *.tmp, and both the file size limit and the upload limit are
            // positive.
            Assert.Contains("*.tmp", policy.BlackList.Files.File);
            Assert.True(policy.MaxUploadFileSize > 0);
            Assert.True(policy.MaxUploadLimit > 0);

            var info = await clients.GetInfoAsync();
            // Space and account ids are set, team sync is on, and the notification URL lies under
            // the server's address.
            Assert.NotEqual(Guid.Empty, info.SpaceId);
            Assert.NotEqual(Guid.Empty, info.AccountId);
            Assert.True(info.HasTeamSync);
            Assert.StartsWith(m_Server.BaseUri.AbsoluteUri, info.SyncNotificationUrl);
        }

        [Fact]
        public async Task AMissingFileIsReportedAsFileNotFound()
        {
            var s = await SignIn();
            IFilesService files = Api<FilesService>(s);
            // Built under the real home path, so only the last segment is missing.
            var missing = (await Home(s)).Path + "/missing";

            // An unknown id, a missing path and a move of an unknown id all report FileNotFound.
            Assert.Equal(StatusCode.FileNotFound, (await Assert.ThrowsAsync<ApiException>(() => files.GetFileAsync(Guid.NewGuid()))).StatusCode);
            Assert.Equal(StatusCode.FileNotFound, (await Assert.ThrowsAsync<ApiException>(() => files.GetFileAsync(missing))).StatusCode);
            Assert.Equal(StatusCode.FileNotFound, (await Assert.ThrowsAsync<ApiException>(() => files.MovePathAsync(Guid.NewGuid(), Guid.NewGuid(), "x"))).StatusCode);
        }

        private async Task<Session> SignIn()
        {
            var s = new Session(m_Server);
            await s.Identity.AuthenticateAsync(ServerFixture.User, ServerFixture.Password);
            // BaseUri is set from the identity token's WebUrlApi, so later API calls reach the
            // address the token names.
            s.Options.BaseUri = new Uri((await s.Identity.GetIdentityTokenAsync()).WebUrlApi);
            return s;
        }

        /// <summary>
        /// Builds a service by reflection through a constructor taking the identity service, token
        /// store and options in that order. A service without such a constructor fails at run time
        /// with MissingMethodException.
        /// </summary>
        private static T Api<T>(Session s) => (T)Activator.CreateInstance(typeof(T), s.Identity, s.Tokens, s.Options);

        private static Task<RootFolder> Home(Session s) => Api<SettingsService>(s).GetHomeRootFolder();

        /// <summary>
        /// A random 32-hex-digit name ending in .bin, so repeated uploads into home do not collide.
        /// </summary>
        private static FileMetadata NewFile(RootFolder parent, long size) => NewFile(parent.Id, size, Guid.NewGuid().ToString("N") + ".bin");

        private static FileMetadata NewFile(SGFile parent, long size, string name) => NewFile(parent.Id, size, name);

        /// <summary>
        /// LockID is the empty GUID as a string, and all three timestamps are the current local
        /// time.
        /// </summary>
        private static FileMetadata NewFile(Guid parentId, long size, string name) =>
            new FileMetadata { FileName = name, ParentId = parentId, FileSize = size, LockID = Guid.Empty.ToString(), Modified = DateTime.Now, Created = DateTime.Now, Accessed = DateTime.Now };

        private async Task Stub(string route)
        {
            // Uses a fresh HttpClient with no token and an empty body; a non-success status throws
            // and fails the test.
            using (var http = new HttpClient())
                (await http.PostAsync(new Uri(m_Server.BaseUri, "stub/" + route), new StringContent(string.Empty))).EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Copies the whole stream into memory, then disposes the stream it was given.
        /// </summary>
        private static byte[] Read(Stream stream)
        {
            using (stream)
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>The hidden INPUT fields of a page, by name.</summary>
        private static Dictionary<string, string> Inputs(string html) =>
            Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => WebUtility.HtmlDecode(m.Groups[1].Value), m => WebUtility.HtmlDecode(m.Groups[2].Value));

        /// <summary>One client's connection: its settings, token store and identity service.</summary>
        private sealed class Session : IClient
        {
            /// <summary>
            /// Tokens is set by its property initializer, which runs before this body, so the
            /// IdentityService created here gets a non-null store.
            /// </summary>
            public Session(ServerFixture server)
            {
                Address = server.BaseUri;
                // Only the user agent is set; BaseUri stays unset until sign-in supplies the API
                // address.
                Options = new ServiceOptions { UserAgent = new UserAgent { ProductName = "MelleraSync", Version = new Version(1, 0), OperatingSystem = "Test", Branding = "Mellera" } };
                Identity = new IdentityService(this, Tokens, Options);
            }

            public Uri Address { get; }
            /// <summary>
            /// The client id matches the client_id in the code-flow URL that the test builds by
            /// hand.
            /// </summary>
            public string Id => "winsync";
            public string Secret => "secret";
            public string Scope => "api4 openid api4.settings offline_access";
            public ServiceOptions Options { get; }
            /// <summary>
            /// Each session has its own in-memory store, so tests share no tokens.
            /// </summary>
            public ITokenStore Tokens { get; } = new InMemoryTokenStore();
            public IIdentityService Identity { get; }
        }

        /// <summary>The stored token as it stands a minute after it was issued, past the refresh guard's 10 seconds.</summary>
        private sealed class AgedToken : ITokenContainer
        {
            /// <summary>
            /// Copies every field but moves Issued a minute earlier and swaps in the given refresh
            /// token. AccessTokenExpiresIn is kept, so the token looks older while claiming the
            /// same lifetime.
            /// </summary>
            public AgedToken(ITokenContainer token, string refreshToken)
            {
                (IdentityToken, AccessToken, AccessTokenExpiresIn, Issued) = (token.IdentityToken, token.AccessToken, token.AccessTokenExpiresIn, token.Issued.AddMinutes(-1));
                RefreshToken = refreshToken;
            }

            public string IdentityToken { get; }
            public string AccessToken { get; }
            public string RefreshToken { get; }
            public long AccessTokenExpiresIn { get; }
            public DateTime Issued { get; }
        }
    }
}
