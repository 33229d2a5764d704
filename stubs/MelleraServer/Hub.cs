// Stands in for the web service's SignalR 2 hub "SyncEventHub", through which the sync clients of one space tell
// each other which directories they changed and hear of unlinks and space changes. The SignalR 2 server packages
// are not served, so this speaks the classic ASP.NET SignalR 2 HTTP protocol itself (negotiate, connect, reconnect,
// poll, start, send, abort, ping; transports serverSentEvents and longPolling, no WebSockets) under the path the
// client builds from v4/sync/info: "<base>notifications/" loses its "/" and gains "2", and HubConnection adds "/signalr".
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace MelleraServer;

sealed class SyncEventHub
{
    public const string Path = "/notifications2/signalr";
    const string Name = "SyncEventHub";
    static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(10), DisconnectTimeout = TimeSpan.FromSeconds(30), PollTimeout = TimeSpan.FromSeconds(110);

    /// <summary>One client connection: its groups (space ids) and the messages it has not confirmed yet.</summary>
    sealed class Connection
    {
        public readonly HashSet<string> Groups = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<(long Id, string Json)> Messages = [];
        public TaskCompletionSource Signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Open;
        public DateTime Seen = DateTime.UtcNow;
        public bool Aborted;
    }

    readonly Dictionary<string, Connection> m_Connections = [];
    long m_Cursor;

    /// <summary>Tells the space that a sync client was deleted; each client checks whether the id is its own.</summary>
    public void OnUnlink(Guid spaceId, Guid clientId) =>
        Send(spaceId.ToString(), null, "OnUnlink", new { ClientId = clientId.ToString(), SpaceId = spaceId.ToString() });

    public void OnSpaceChanged(Guid spaceId) => Send(spaceId.ToString(), null, "OnSpaceChanged");

    /// <summary>Queues a client method call for every connection in the group but one.</summary>
    void Send(string group, string? except, string method, params object[] args)
    {
        var json = JsonSerializer.Serialize(new { H = Name, M = method, A = args });
        lock (m_Connections)
        {
            foreach (var (id, c) in m_Connections)
            {
                if (id == except || !c.Groups.Contains(group))
                    continue;
                c.Messages.Add((++m_Cursor, json));
                if (c.Messages.Count > 100)
                    c.Messages.RemoveAt(0);
                Wake(c);
            }
        }
    }

    static void Wake(Connection c)
    {
        var signal = c.Signal;
        c.Signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.TrySetResult();
    }

    /// <summary>A hub method the client invokes; the answer carries the invocation id (and an error).</summary>
    object Invoke(string connectionId, JsonNode call)
    {
        var args = call["A"] as JsonArray ?? [];
        string? Arg(int i) => args.Count > i ? (string?)args[i] : null;
        var method = (string?)call["M"];
        lock (m_Connections)
        {
            var c = m_Connections[connectionId];
            switch (method?.ToLowerInvariant())
            {
                case "subscribe":
                    c.Groups.Add(Arg(0) ?? "");
                    break;
                case "unsubscribe":
                    c.Groups.Remove(Arg(0) ?? "");
                    break;
                case "directorychanged":
                    // (spaceId, clientId, userId, changedDirectoryIds, rootType) to the others of the space.
                    Send(Arg(0) ?? "", connectionId, "OnDirectoryChanged",
                        new { SpaceId = Arg(0), UserId = Arg(2), Folders = args.Count > 3 ? args[3] : null, Root = Arg(4) });
                    break;
                default:
                    return new { I = call["I"]?.ToString(), E = $"'{method}' method could not be resolved." };
            }
        }
        return new { I = call["I"]?.ToString() };
    }

    Connection? Find(HttpRequest r)
    {
        lock (m_Connections)
        {
            var c = m_Connections.GetValueOrDefault(r.Query["connectionToken"].ToString());
            if (c != null)
                c.Seen = DateTime.UtcNow;
            return c;
        }
    }

    /// <summary>The frame with the messages after the cursor, or null; and the signal of the next message.</summary>
    (string? Frame, long Cursor, Task Next) Take(Connection c, long from)
    {
        lock (m_Connections)
        {
            var batch = c.Messages.Where(m => m.Id > from).ToList();
            if (batch.Count == 0)
                return (null, from, c.Aborted ? Task.CompletedTask : c.Signal.Task);
            var last = batch[^1].Id;
            return ($"{{\"C\":\"{last}\",\"M\":[{string.Join(",", batch.Select(m => m.Json))}]}}", last, Task.CompletedTask);
        }
    }

    string Init()
    {
        lock (m_Connections)
            return $"{{\"C\":\"{m_Cursor}\",\"S\":1,\"M\":[]}}";
    }

    /// <summary>connect, reconnect and poll: an event stream, or one long poll.</summary>
    async Task Receive(HttpContext ctx, bool connect)
    {
        var c = Find(ctx.Request);
        if (c == null)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        string? messageId = ctx.Request.Query["messageId"];
        if (messageId == null)
            messageId = (await Form(ctx.Request)).GetValueOrDefault("messageId");
        long from = long.TryParse(messageId, out var m) ? m : 0;
        var transport = ctx.Request.Query["transport"].ToString();
        var ct = ctx.RequestAborted;
        lock (m_Connections)
        {
            // The client confirms what it got with the cursor it sends back.
            c.Messages.RemoveAll(x => x.Id <= from);
            c.Open++;
        }
        try
        {
            if (transport == "serverSentEvents")
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.Headers.CacheControl = "no-cache";
                await Write(ctx, "initialized");
                if (connect)
                    await Write(ctx, Init());
                while (!ct.IsCancellationRequested && !c.Aborted)
                {
                    var (frame, cursor, next) = Take(c, from);
                    from = cursor;
                    if (frame != null)
                        await Write(ctx, frame);
                    else if (await Task.WhenAny(next, Task.Delay(KeepAlive, ct)) != next && !ct.IsCancellationRequested)
                        await Write(ctx, "{}");
                }
            }
            else if (transport == "longPolling")
            {
                ctx.Response.ContentType = "application/json";
                var (frame, _, next) = Take(c, from);
                if (connect)
                    frame = Init();
                else if (frame == null)
                {
                    await Task.WhenAny(next, Task.Delay(PollTimeout, ct));
                    frame = Take(c, from).Frame;
                }
                await ctx.Response.WriteAsync(frame ?? (c.Aborted ? "{\"D\":1}" : $"{{\"C\":\"{from}\",\"M\":[]}}"), ct);
            }
            else
                ctx.Response.StatusCode = 400;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            lock (m_Connections)
            {
                c.Open--;
                c.Seen = DateTime.UtcNow;
            }
        }
    }

    /// <summary>The client posts its form fields without a Content-Type.</summary>
    static async Task<Dictionary<string, StringValues>> Form(HttpRequest r) =>
        QueryHelpers.ParseQuery(await new StreamReader(r.Body).ReadToEndAsync());

    static async Task Write(HttpContext ctx, string data)
    {
        await ctx.Response.WriteAsync($"data: {data}\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }

    public void Map(WebApplication app)
    {
        var hub = app.MapGroup(Path);
        string[] any = ["GET", "POST"];

        hub.MapMethods("negotiate", any, (HttpRequest r) =>
        {
            var id = Guid.NewGuid().ToString();
            lock (m_Connections)
            {
                // Connections without a transport for longer than the disconnect timeout are gone.
                foreach (var (old, _) in m_Connections.Where(p => p.Value.Open == 0 && DateTime.UtcNow - p.Value.Seen > DisconnectTimeout + KeepAlive).ToList())
                    m_Connections.Remove(old);
                m_Connections[id] = new Connection();
            }
            return new
            {
                Url = Path, ConnectionToken = id, ConnectionId = id, KeepAliveTimeout = KeepAlive.TotalSeconds * 2,
                DisconnectTimeout = DisconnectTimeout.TotalSeconds, ConnectionTimeout = PollTimeout.TotalSeconds, TryWebSockets = false,
                ProtocolVersion = r.Query["clientProtocol"].ToString() is { Length: > 0 } p ? p : "1.5", TransportConnectTimeout = 5.0, LongPollDelay = 0.0
            };
        });
        hub.MapMethods("connect", any, (HttpContext ctx) => Receive(ctx, true));
        hub.MapMethods("reconnect", any, (HttpContext ctx) => Receive(ctx, false));
        hub.MapMethods("poll", any, (HttpContext ctx) => Receive(ctx, false));
        hub.MapMethods("start", any, (HttpRequest r) => Find(r) != null ? Results.Ok(new { Response = "started" }) : Results.NotFound());
        hub.MapPost("send", async (HttpRequest r) =>
        {
            var c = Find(r);
            var call = JsonNode.Parse((await Form(r)).GetValueOrDefault("data").ToString() is { Length: > 0 } data ? data : "null");
            if (c == null || call == null)
                return Results.NotFound();
            var id = r.Query["connectionToken"].ToString();
            return Results.Json(Invoke(id, call));
        });
        hub.MapPost("abort", (HttpRequest r) =>
        {
            lock (m_Connections)
            {
                if (!m_Connections.Remove(r.Query["connectionToken"].ToString(), out var c))
                    return Results.NotFound();
                c.Aborted = true;
                Wake(c);
            }
            return Results.Ok();
        });
        hub.MapMethods("ping", any, () => new { Response = "pong" });
    }
}
