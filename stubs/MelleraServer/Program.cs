// Stands in for the Mellera web service the program talks to: the sign-in service (Identity.cs) and the REST API
// (Api.cs), both answering from one account kept in memory (Store.cs), the SignalR hub of the sync clients (Hub.cs),
// plus test-only routes under /stub/.
// Start: dotnet run --project stubs/MelleraServer -- --urls http://127.0.0.1:5080 [--user NAME] [--password PW] [--quota BYTES]
using MelleraServer;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    // Names are written as the handlers spell them (camelCase for most, PascalCase for the policies).
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.IncludeFields = true;
});
builder.Services.AddSingleton<Store>();
builder.Services.AddSingleton<SyncEventHub>();
var app = builder.Build();

// Requests on the store run one at a time; v4/ needs a live access token; an ApiError becomes its status and
// reason phrase (the client's exception mappers read the phrase). The hub's long-running requests stay outside.
var store = app.Services.GetRequiredService<Store>();
var gate = new SemaphoreSlim(1, 1);
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path;
    if (!path.StartsWithSegments("/v4") && !path.StartsWithSegments("/connect") && !path.StartsWithSegments("/stub"))
    {
        await next();
        return;
    }
    await gate.WaitAsync();
    try
    {
        if (path.StartsWithSegments("/v4") && !store.IsSignedIn(ctx.Request.Headers.Authorization))
            throw new ApiError(401, "Unauthorized");
        await next();
    }
    catch (ApiError e)
    {
        ctx.Response.StatusCode = e.Status;
        ctx.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = e.Message;
    }
    finally
    {
        gate.Release();
    }
});

app.MapIdentity();
app.MapApi();
app.MapUpdate();
app.Services.GetRequiredService<SyncEventHub>().Map(app);

// Test-only: pay the subscription (or make it an ended trial again), which changes the space, and let every
// access token run out.
app.MapPost("/stub/subscription", (Store s, SyncEventHub hub, bool paid) =>
{
    s.Paid = paid;
    hub.OnSpaceChanged(s.SpaceId);
    s.Expires = paid ? DateTime.UtcNow.Date.AddYears(1) : DateTime.UtcNow.Date.AddDays(-1);
    return Results.NoContent();
});
app.MapPost("/stub/expire-token", (Store s) =>
{
    foreach (var token in s.AccessTokens.Keys.ToList())
        s.AccessTokens[token] = DateTime.UtcNow;
    return Results.NoContent();
});

app.Run();
