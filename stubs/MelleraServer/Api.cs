// Stands in for the Mellera web service's REST API under v4/ (user, settings, files and folders, the client's
// compact listings, uploads, downloads, shares, sync and backup clients and policies, WebDAV aliases).
// Every answer is computed from the Store; JSON names are written exactly as the client's entities read them.
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace MelleraServer;

static class Api
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true };

    /// <summary>The server's own base URL, as the client reaches it ("http://127.0.0.1:5080/").</summary>
    public static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}/";

    public static void MapApi(this WebApplication app)
    {
        var v4 = app.MapGroup("/v4");

        v4.MapGet("users/me", (Store s) => new { id = s.UserId, username = s.Username, email = s.Username, flags = 0 });
        v4.MapGet("settings/rootfolders", (Store s) =>
            new[] { s.Home, s.Team }.Select((r, type) => new { id = r.Id, name = r.Name, path = s.PathOf(r), rootFolderType = type }));
        v4.MapGet("settings/weburls", (HttpContext c) => new
        {
            accountUrl = Base(c) + "account", filesUrl = Base(c) + "files",
            supportUrl = Base(c) + "support", syncManagementUrl = Base(c) + "account/sync"
        });
        v4.MapGet("settings/storage", (Store s) => new { used = s.Used, free = s.Quota - s.Used, total = s.Quota });
        v4.MapGet("settings/subscription", (Store s) => new { isTrial = !s.Paid, expires = s.Expires });

        v4.MapGet("files/{id:guid}", (Store s, Guid id) => FileJson(s, s.Get(id)));
        v4.MapGet("files", (Store s, string path) => FileJson(s, s.Find(path)));
        v4.MapGet("files/contents", (Store s, HttpRequest r, string path) => Contents(s, s.Find(path), r));
        v4.MapGet("files/{id:guid}/contents", (Store s, HttpRequest r, Guid id) => Contents(s, s.Get(id), r));
        v4.MapPost("files", (Store s, Meta m) => FileJson(s, s.CreateFolder(m)));
        v4.MapDelete("files/{id:guid}", (Store s, Guid id) =>
        {
            s.Remove(s.Get(id));
            return Results.NoContent();
        });
        v4.MapPost("files/{id:guid}/move", (Store s, Guid id, MoveRequest m) =>
        {
            s.Move(s.Get(id), m.ParentId, m.Name, m.Mode);
            return Results.NoContent();
        });

        v4.MapGet("client/dirlist/{id:guid}", (Store s, Guid id) => Listing(s, s.Folder(id), false));
        v4.MapGet("client/filelist/{id:guid}", (Store s, Guid id) => Listing(s, s.Folder(id), true));

        v4.MapPost("upload", async (Store s, HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var meta = JsonSerializer.Deserialize<Meta>(form["metadata"].ToString(), Json) ?? throw new ApiError(400, "Bad Request");
            var file = form.Files["file"] ?? throw new ApiError(400, "Bad Request");
            using var data = new MemoryStream();
            await file.CopyToAsync(data);
            return FileMeta(s.Save(meta, data.ToArray()));
        });
        v4.MapPost("upload/resumable", (Store s, HttpContext c, Meta m) =>
        {
            s.CheckUpload(m, m.FileSize);
            var id = Guid.NewGuid();
            s.Uploads[id] = new Upload { Meta = m };
            return Results.Created($"{Base(c)}v4/upload/resumable/{id}", null);
        });
        v4.MapPut("upload/resumable/{id:guid}", async (Store s, HttpContext c, Guid id) =>
        {
            var upload = s.Uploads.GetValueOrDefault(id) ?? throw new ApiError(404, "Not Found");
            if (!ContentRangeHeaderValue.TryParse(c.Request.Headers.ContentRange.ToString(), out var range) || range.Length is not long total)
                throw new ApiError(400, "Bad Request");
            using var chunk = new MemoryStream();
            await c.Request.Body.CopyToAsync(chunk);
            // A chunk that starts past what is held is dropped; the Range answer tells the client where to resume.
            if (range.From is long from && from <= upload.Data.Length)
            {
                upload.Data.Position = from;
                upload.Data.Write(chunk.GetBuffer(), 0, (int)chunk.Length);
            }
            if (upload.Data.Length < total)
                return Progress(c, upload);
            s.Uploads.Remove(id);
            return Results.Ok(FileMeta(s.Save(upload.Meta, upload.Data.ToArray()[..(int)total])));
        });
        v4.MapPost("upload/resumable/{id:guid}", (Store s, HttpContext c, Guid id) =>
            Progress(c, s.Uploads.GetValueOrDefault(id) ?? throw new ApiError(404, "Not Found")));
        v4.MapDelete("upload/resumable/{id:guid}", (Store s, Guid id) =>
            s.Uploads.Remove(id) ? Results.NoContent() : throw new ApiError(404, "Not Found"));

        v4.MapGet("download/files/{id:guid}", (Store s, Guid id, int? version) =>
        {
            var n = s.Get(id);
            if (n.IsFolder || version > 0 && version != n.Version)
                throw new ApiError(404, "Not Found");
            return Results.File(n.Data, "application/octet-stream", enableRangeProcessing: true);
        });

        v4.MapPost("fileshares", (Store s, HttpContext c, Share r) =>
        {
            var share = new Share { FileId = s.Get(r.FileId).Id };
            share.Set(r);
            return ShareJson(c, s, s.Shares[share.Id] = share);
        });
        v4.MapPost("fileshares/fileid/{fileId:guid}", (Store s, HttpContext c, Guid fileId) =>
        {
            var share = s.Shares.Values.FirstOrDefault(x => x.FileId == s.Get(fileId).Id) ?? new Share { FileId = fileId };
            return ShareJson(c, s, s.Shares[share.Id] = share);
        });
        v4.MapGet("fileshares/{id:guid}", (Store s, HttpContext c, Guid id) => ShareJson(c, s, GetShare(s, id)));
        v4.MapPut("fileshares/{id:guid}", (Store s, HttpContext c, Guid id, Share r) =>
        {
            var share = GetShare(s, id);
            share.Set(r);
            return ShareJson(c, s, share);
        });
        v4.MapDelete("fileshares/{id:guid}", (Store s, Guid id) =>
            s.Shares.Remove(id) ? Results.NoContent() : throw new ApiError(404, "Not Found"));

        MapClients(v4, "sync/clients", s => s.SyncClients, s => s.SyncLicenses);
        v4.MapGet("sync/policy", (Store s) => new
        {
            BlackList = new { Files = new { File = s.BlackFiles }, Dirs = new { Dir = s.BlackDirs } },
            s.DefaultUploadLimit, MaxUploadLimit = s.MaxUploadLimit.ToString(), MaxUploadFileSize = s.MaxUploadFileSize.ToString()
        });
        v4.MapGet("sync/info", (Store s, HttpContext c) => new
        {
            spaceId = s.SpaceId, accountId = s.AccountId, hasCommon = true, hasTeamSync = true,
            syncNotificationUrl = Base(c) + "notifications/"
        });

        MapClients(v4, "backup/clients", s => s.BackupClients, s => s.BackupLicenses);
        v4.MapPost("backup/clients/{id:guid}/queuesize", (Store s, Guid id, [FromBody] string size) =>
        {
            GetClient(s.BackupClients, id).QueueSize = long.Parse(size);
            return Results.NoContent();
        });
        v4.MapGet("backup/policy", (Store s) => new
        {
            Blacklist = new
            {
                Files = new { File = s.BlackFiles }, Dirs = new { Dir = s.BlackDirs },
                AbsolutePaths = new[] { new Dictionary<string, object> { ["@type"] = "Pc", ["AbsolutePath"] = new[] { @"C:\Windows" } } },
                MaxFileSize = s.MaxUploadFileSize.ToString(), Hidden = "false", Network = "false", External = "true", System = "false"
            },
            DefaultBackupSet = new[] { new Dictionary<string, object> { ["@type"] = "Pc", ["BackupSetItem"] = new[] { "Documents", "Pictures", "Desktop" } } },
            BackupSchedule = new { RealTimeBackupAvailible = "true" },
            AutomaticDelete = new { IsEnabledDefaultValue = "false", UserCanChange = "true", AvailibleSettings = new { Days = new[] { "30", "90", "365" } } },
            MaxUploadSpeed = s.MaxUploadLimit.ToString(), MaxDownloadSpeed = "0"
        });

        v4.MapPost("webdavpassword/alias", (Store s, Alias a) =>
        {
            a.Id = Guid.NewGuid();
            if (string.IsNullOrEmpty(a.Password))
                a.Password = Store.NewSecret()[..12];
            s.Aliases[a.Id] = a;
            return new { id = a.Id, name = a.Name, password = a.Password };
        });
        v4.MapDelete("webdavpassword/{id:guid}", (Store s, Guid id) =>
            s.Aliases.Remove(id) ? Results.NoContent() : throw new ApiError(404, "Not Found"));
    }

    sealed class MoveRequest
    {
        public Guid ParentId;
        public string? Name;
        public int Mode;
    }

    static void MapClients(RouteGroupBuilder v4, string route, Func<Store, Dictionary<Guid, Device>> clients, Func<Store, int> licences)
    {
        v4.MapGet(route, (Store s) => new
        {
            clients = clients(s).Values.Select(ClientJson), numberOfLicenses = licences(s),
            availableLicenses = Math.Max(0, licences(s) - clients(s).Count)
        });
        v4.MapGet(route + "/{id:guid}", (Store s, Guid id) => ClientJson(GetClient(clients(s), id)));
        v4.MapPost(route, (Store s, Device d) => ClientJson(Store.Register(clients(s), licences(s), d)));
        v4.MapDelete(route + "/{id:guid}", (Store s, SyncEventHub hub, Guid id) =>
        {
            // The space's sync clients hear of it through the hub; each checks whether the id is its own. Registering
            // needs a licence, which this stand-in never has, so no sync client is ever stored: the notice goes out for
            // any id, and the answer still says whether a client was removed.
            if (route == "sync/clients")
                hub.OnUnlink(s.SpaceId, id);
            return clients(s).Remove(id) ? Results.NoContent() : throw new ApiError(404, "Not Found");
        });
    }

    /// <summary>An unfinished upload: 204 and the Range held so far ("*" for nothing yet).</summary>
    static IResult Progress(HttpContext c, Upload upload)
    {
        c.Response.Headers["Range"] = upload.Data.Length == 0 ? "*" : $"0-{upload.Data.Length - 1}";
        return Results.NoContent();
    }

    static Device GetClient(Dictionary<Guid, Device> clients, Guid id) => clients.GetValueOrDefault(id) ?? throw new ApiError(404, "Not Found");

    static object ClientJson(Device d) => new { id = d.Id, name = d.Name };

    static Share GetShare(Store s, Guid id) => s.Shares.GetValueOrDefault(id) ?? throw new ApiError(404, "Not Found");

    static object ShareJson(HttpContext c, Store s, Share x) => new
    {
        id = x.Id, fileId = x.FileId, created = x.Created, ownerId = s.UserId, url = $"{Base(c)}s/{x.Id:N}",
        password = x.Password, sentToEmails = x.SentToEmails, message = x.Message, accessLimit = x.AccessLimit,
        accessUntil = x.AccessUntil, allowUpload = x.AllowUpload, uploadNotificationEmails = x.UploadNotificationEmails,
        uploadHideContents = x.UploadHideContents, mediaAllowDownload = x.MediaAllowDownload, authMethod = x.AuthMethod
    };

    /// <summary>SGPathFile: SGFile plus its path.</summary>
    static object FileJson(Store s, Node n) => new
    {
        id = n.Id, parentId = n.ParentId, name = n.Name, size = (long)n.Data.Length, md5 = n.Md5, modified = n.Modified,
        created = n.Created, accessed = n.Accessed, attributes = n.Attributes, flags = n.IsFolder ? 1 : 0, version = n.Version, path = s.PathOf(n)
    };

    static object FileMeta(Node n) => new
    {
        id = n.Id, fileName = n.Name, parentId = n.ParentId, fileSize = (long)n.Data.Length, modified = n.Modified,
        created = n.Created, accessed = n.Accessed, attributes = n.Attributes, flags = 0, lockId = (string?)null
    };

    /// <summary>FolderContents: one page of a folder's entries sorted by name.</summary>
    static object Contents(Store s, Node folder, HttpRequest r)
    {
        if (!folder.IsFolder)
            throw new ApiError(404, "Not Found");
        var q = r.Query;
        var items = s.Children(folder).Where(n => q["includeHidden"] != "False" || (n.Attributes & 2) == 0)
            .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToList();
        int size = int.TryParse(q["pageSize"], out var z) ? z : items.Count, page = int.TryParse(q["pageIndex"], out var p) ? p : 0;
        return new
        {
            parent = FileJson(s, folder), rootPath = s.PathOf(folder), totalRowCount = items.Count,
            files = items.Skip(page * size).Take(size).Select(n => FileJson(s, n))
        };
    }

    /// <summary>The client's compact Root: the folder itself (no parent, no name) and everything below it.</summary>
    static object Listing(Store s, Node folder, bool withFiles)
    {
        var tree = s.Tree(folder).ToList();
        return new
        {
            Dirs = tree.Where(n => n.IsFolder).Prepend(folder).Select(n => new
            {
                I = n.Id, P = n == folder ? Guid.Empty : n.ParentId, MD5 = n.Md5, N = n == folder ? "" : n.Name,
                C = n.Created, L = n.Accessed, M = n.Modified, A = n.Attributes
            }),
            Files = tree.Where(n => withFiles && !n.IsFolder).Select(n => new
            {
                I = n.Id, D = n.ParentId, S = (long)n.Data.Length, N = n.Name, C = n.Created, L = n.Accessed, M = n.Modified, A = n.Attributes
            })
        };
    }
}
