// Stands in for the Mellera web service's account data: one account (user, subscription, licence counts,
// sync and backup policy), the tokens it issued, its home and team root folders with their tree and file
// contents, open resumable uploads, shares, sync/backup clients and WebDAV aliases. All of it lives in memory.
using System.Net;
using System.Security.Cryptography;

namespace MelleraServer;

/// <summary>An error answer: the status code and the exact HTTP/1.1 reason phrase the client's mappers read.</summary>
sealed class ApiError(int status, string reason) : Exception(reason)
{
    public int Status { get; } = status;
}

sealed class Node
{
    public Guid Id = Guid.NewGuid(), ParentId, Stamp = Guid.NewGuid();
    public string Name = "";
    public bool IsFolder;
    public byte[] Data = [];
    public int Version;
    public DateTime Created, Modified, Accessed;
    public short Attributes;

    /// <summary>Files: the MD5 of their content; folders: a stamp given when they were made.</summary>
    public Guid Md5 => IsFolder ? Stamp : new Guid(MD5.HashData(Data));
}

/// <summary>FileMetadata (uploads) and FolderMetadata (new folders) as the client sends them.</summary>
sealed class Meta
{
    public Guid Id, ParentId;
    public string? Name, FileName;
    public long FileSize;
    public DateTime Modified, Created, Accessed;
    public short Attributes;
}

sealed class Upload
{
    public Meta Meta = new();
    public MemoryStream Data = new();
}

/// <summary>A share link; also the shape of CreateShareRequest/UpdateShareRequest.</summary>
sealed class Share
{
    public Guid Id = Guid.NewGuid(), FileId;
    public DateTime Created = DateTime.UtcNow, AccessUntil;
    public int AccessLimit = -1, AuthMethod;
    public string? Password = "", Message = "";
    public bool AllowUpload, UploadHideContents, MediaAllowDownload;
    public string[]? SentToEmails = [], UploadNotificationEmails = [];

    public void Set(Share r)
    {
        (AccessLimit, AccessUntil, AllowUpload, MediaAllowDownload, Message) = (r.AccessLimit, r.AccessUntil, r.AllowUpload, r.MediaAllowDownload, r.Message ?? "");
        (AuthMethod, Password) = (r.AuthMethod, (r.AuthMethod & 1) != 0 ? r.Password ?? "" : "");
        (SentToEmails, UploadHideContents, UploadNotificationEmails) = (r.SentToEmails ?? [], r.UploadHideContents, r.UploadNotificationEmails ?? []);
    }
}

sealed class Device
{
    public Guid Id;
    public string Name = "";
    public long QueueSize;
}

sealed class Alias
{
    public Guid Id;
    public string? Name, Password;
}

sealed class Store
{
    public readonly Guid UserId = Guid.NewGuid(), SpaceId = Guid.NewGuid();
    // The program keeps both users/me's id and sync/info's accountId as its account id: one user, one account.
    public Guid AccountId => UserId;
    public readonly string Username, Password;
    public readonly long Quota;
    // The account is an unpaid trial that ended yesterday until a test's call to /stub/subscription pays it.
    public bool Paid;
    public DateTime Expires = DateTime.UtcNow.Date.AddDays(-1);
    // The account holds no sync or backup licence, so every registration is refused.
    public readonly int SyncLicenses = 0, BackupLicenses = 0;
    public readonly string[] BlackFiles = ["*.tmp", "~$*", "Thumbs.db", "desktop.ini", ".DS_Store"], BlackDirs = [".git", "$RECYCLE.BIN"];
    public readonly long MaxUploadFileSize = 2L << 30, MaxUploadLimit = 10240, DefaultUploadLimit = 0;
    public readonly Node Home, Team;
    public readonly Dictionary<Guid, Node> Nodes = [];
    public readonly Dictionary<string, DateTime> AccessTokens = [];
    public readonly HashSet<string> RefreshTokens = [];
    public readonly Dictionary<string, (string RedirectUri, DateTime Expires)> Codes = [];
    public readonly Dictionary<Guid, Upload> Uploads = [];
    public readonly Dictionary<Guid, Share> Shares = [];
    public readonly Dictionary<Guid, Device> SyncClients = [], BackupClients = [];
    public readonly Dictionary<Guid, Alias> Aliases = [];
    static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    public Store(IConfiguration config)
    {
        Username = config["user"] ?? "user@example.com";
        Password = config["password"] ?? "password";
        Quota = long.Parse(config["quota"] ?? "10737418240");
        var now = DateTime.UtcNow;
        Home = Add(new Node { Name = "Home", IsFolder = true, Attributes = 16, Created = now, Modified = now, Accessed = now });
        Team = Add(new Node { Name = "Team", IsFolder = true, Attributes = 16, Created = now, Modified = now, Accessed = now });
    }

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    public static DateTime Utc(DateTime d) => d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);

    /// <summary>A token answer as connect/token gives it; a refresh token is used once and replaced.</summary>
    public object Issue(string? scope)
    {
        var access = NewSecret();
        var refresh = NewSecret();
        AccessTokens[access] = DateTime.UtcNow + TokenLifetime;
        RefreshTokens.Add(refresh);
        return new { access_token = access, expires_in = (int)TokenLifetime.TotalSeconds, token_type = "Bearer", refresh_token = refresh, scope };
    }

    public bool IsSignedIn(string? authorization) =>
        authorization is { } a && a.StartsWith("Bearer ", StringComparison.Ordinal) &&
        AccessTokens.TryGetValue(a[7..].Trim(), out var expires) && expires > DateTime.UtcNow;

    public Node Add(Node n) => Nodes[n.Id] = n;

    public Node Get(Guid id) => Nodes.TryGetValue(id, out var n) ? n : throw new ApiError(404, "Not Found");

    public Node Folder(Guid id) => Get(id) is { IsFolder: true } n ? n : throw new ApiError(404, "Not Found");

    public IEnumerable<Node> Children(Node folder) => Nodes.Values.Where(n => n.ParentId == folder.Id);

    /// <summary>Every node below the folder, each folder before its contents.</summary>
    public IEnumerable<Node> Tree(Node folder) => Children(folder).SelectMany(c => Tree(c).Prepend(c));

    public Node? Child(Node folder, string name) => Children(folder).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    public string PathOf(Node n) => (n.ParentId == Guid.Empty ? "" : PathOf(Nodes[n.ParentId])) + "/" + n.Name;

    /// <summary>Resolves "/Home/a/b.txt" (the root folder's name first).</summary>
    public Node Find(string path)
    {
        Node? n = null;
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            n = (n == null ? new[] { Home, Team }.FirstOrDefault(r => r.Name.Equals(part, StringComparison.OrdinalIgnoreCase)) : Child(n, part))
                ?? throw new ApiError(404, "Not Found");
        return n ?? throw new ApiError(404, "Not Found");
    }

    public long Used => Nodes.Values.Sum(n => (long)n.Data.Length);

    /// <summary>A file with an open resumable upload is locked.</summary>
    public bool IsLocked(Node n) => Uploads.Values.Any(u => Existing(u.Meta) == n);

    Node? Existing(Meta m) =>
        m.Id != Guid.Empty && Nodes.TryGetValue(m.Id, out var n) ? n
        : Nodes.TryGetValue(m.ParentId, out var parent) ? Child(parent, WebUtility.UrlDecode(m.FileName ?? "")) : null;

    /// <summary>Checks that an upload can be stored (parent folder, name, space) before any byte arrives.</summary>
    public void CheckUpload(Meta m, long size)
    {
        Folder(m.ParentId);
        if (string.IsNullOrEmpty(m.FileName))
            throw new ApiError(400, "Bad Request");
        var existing = Existing(m);
        if (existing is { IsFolder: true })
            throw new ApiError(409, "Conflict");
        if (Used - (existing?.Data.Length ?? 0) + size > Quota)
            throw new ApiError(507, "Insufficient Storage");
    }

    /// <summary>Stores an uploaded file: a new version of the file with that id or name, or a new file.</summary>
    public Node Save(Meta m, byte[] data)
    {
        CheckUpload(m, data.Length);
        var n = Existing(m) ?? Add(new Node { Id = m.Id != Guid.Empty ? m.Id : Guid.NewGuid(), ParentId = m.ParentId, Name = WebUtility.UrlDecode(m.FileName!) });
        (n.Data, n.Version, n.Attributes) = (data, n.Version + 1, m.Attributes);
        (n.Created, n.Modified, n.Accessed) = (Utc(m.Created), Utc(m.Modified), Utc(m.Accessed));
        return n;
    }

    public Node CreateFolder(Meta m)
    {
        var parent = Folder(m.ParentId);
        if (string.IsNullOrEmpty(m.Name))
            throw new ApiError(400, "Bad Request");
        if (Child(parent, m.Name) != null)
            throw new ApiError(409, "Conflict");
        return Add(new Node
        {
            ParentId = parent.Id, Name = m.Name, IsFolder = true, Attributes = (short)(m.Attributes | 16),
            Created = Utc(m.Created), Modified = Utc(m.Modified), Accessed = Utc(m.Accessed)
        });
    }

    public void Remove(Node n)
    {
        if (n.ParentId == Guid.Empty)
            throw new ApiError(403, "Access Denied");
        var gone = Tree(n).Append(n).ToList();
        if (gone.Any(IsLocked))
            throw new ApiError(423, "Locked");
        foreach (var d in gone)
        {
            Nodes.Remove(d.Id);
            foreach (var s in Shares.Values.Where(s => s.FileId == d.Id).ToList())
                Shares.Remove(s.Id);
        }
    }

    /// <summary>Moves and/or renames; mode as MoveMode: 0 None (a name clash is a conflict), 1 Overwrite, 2 KeepBoth.</summary>
    public void Move(Node n, Guid parentId, string? name, int mode)
    {
        var parent = Folder(parentId);
        if (n.ParentId == Guid.Empty || string.IsNullOrEmpty(name))
            throw new ApiError(403, "Access Denied");
        if (parent == n || Tree(n).Contains(parent))
            throw new ApiError(409, "Conflict");
        if (IsLocked(n))
            throw new ApiError(423, "Locked");
        if (Child(parent, name) is { } clash && clash != n)
        {
            if (mode == 1)
                Remove(clash);
            else if (mode == 2)
                name = Enumerable.Range(2, int.MaxValue - 2).Select(i => $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}").First(c => Child(parent, c) == null);
            else
                throw new ApiError(409, "Conflict");
        }
        (n.ParentId, n.Name) = (parent.Id, name);
    }

    /// <summary>Registering a client takes one of the account's licences.</summary>
    public static Device Register(Dictionary<Guid, Device> clients, int licences, Device d)
    {
        if (clients.Count >= licences)
            throw new ApiError(400, "Out Of Licenses");
        return clients[d.Id] = d;
    }
}
