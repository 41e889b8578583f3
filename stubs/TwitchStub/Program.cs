// Stand-in for Twitch's Helix and EventSub servers, so the bot can run on this machine.
// It serves only what the bot calls: the users lookup, the redemption subscription and the
// EventSub WebSocket, plus /mock/* endpoints to redeem, ask to reconnect and revoke by hand.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.WebUtilities;

// Shares one table of open WebSocket sessions between /ws, which adds and removes them, the
// subscription endpoint, which attaches subscriptions to one, and the /mock endpoints, which send
// through them.
const string RedemptionType = "channel.channel_points_custom_reward_redemption.add";
const int KeepaliveSeconds = 10;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var clientId = app.Configuration["ClientId"];
var users = app.Configuration.GetSection("Users").Get<User[]>() ?? [];
var sessions = new ConcurrentDictionary<string, Session>();
User? ByLogin(string? login) => users.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));

app.UseWebSockets();

// Every Helix request needs the stand-in's Client-Id and the token of a known user.
app.Use(async (ctx, next) =>
{
    if (!ctx.Request.Path.StartsWithSegments("/helix"))
    {
        await next();
        return;
    }
    var user = users.FirstOrDefault(u => ctx.Request.Headers.Authorization == "Bearer " + u.Token);
    if (ctx.Request.Headers["Client-Id"] != clientId || user is null)
    {
        await Error(401, "Invalid OAuth token or Client-Id").ExecuteAsync(ctx);
        return;
    }
    ctx.Items["user"] = user;
    await next();
});

// Without a login this stub returns empty data, whereas Helix answers with the user of the bearer
// token.
app.MapGet("/helix/users", (string? login) => Results.Json(new
{
    data = ByLogin(login) is { } u ? new[] { new { u.Id, u.Login, display_name = u.Login } } : []
}));

app.MapPost("/helix/eventsub/subscriptions", (HttpContext ctx, SubscriptionRequest req) =>
{
    var user = (User)ctx.Items["user"]!;
    if (req.Type != RedemptionType || req.Version != "1" || req.Transport?.Method != "websocket")
        return Error(400, "Unsupported subscription type, version or transport");
    if (req.Transport.SessionId is not { } sessionId || !sessions.TryGetValue(sessionId, out var session))
        return Error(400, "Unknown session_id");
    if (req.Condition?.BroadcasterUserId != user.Id)
        return Error(403, "The token's user is not the broadcaster in condition");
    var sub = new Subscription(Guid.NewGuid().ToString(), "enabled", req.Type, req.Version, req.Condition, req.Transport, DateTime.UtcNow);
    lock (session.Subscriptions)
    {
        if (session.Subscriptions.Any(s => s.Type == sub.Type && s.Condition == sub.Condition))
            return Error(409, "Subscription already exists");
        session.Subscriptions.Add(sub);
    }
    return Results.Json(new { data = new[] { sub } }, statusCode: 202);
});

app.Map("/ws", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
        return Results.BadRequest();
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var session = new Session(Guid.NewGuid().ToString(), ws);
    var stopping = app.Lifetime.ApplicationStopping;
    sessions[session.Id] = session;
    try
    {
        await session.SendAsync("session_welcome", new
        {
            session = new { id = session.Id, status = "connected", keepalive_timeout_seconds = KeepaliveSeconds, connected_at = DateTime.UtcNow }
        });
        var buffer = new byte[4096];
        var receive = ws.ReceiveAsync(buffer, CancellationToken.None);
        while (!stopping.IsCancellationRequested)
        {
            // Keepalives here follow 10 s without a message from the bot, even right after a
            // notification, and a session with no subscription stays open; Twitch times from its
            // own last message and closes such a session after 10 s.
            if (await Task.WhenAny(receive, Task.Delay(KeepaliveSeconds * 1000, stopping)) != receive)
            {
                if (!stopping.IsCancellationRequested)
                    await session.SendAsync("session_keepalive", new { });
            }
            else if ((await receive).MessageType == WebSocketMessageType.Close)
                break;
            else
                receive = ws.ReceiveAsync(buffer, CancellationToken.None);
        }
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }
    catch (WebSocketException) { }
    finally
    {
        sessions.TryRemove(session.Id, out _);
    }
    return Results.Empty;
});

// How a viewer redeems here: a notification goes to every session subscribed on that channel.
app.MapPost("/mock/redemptions", async (Redemption r) =>
{
    var broadcaster = ByLogin(r.Channel);
    if (broadcaster is null)
        return Error(404, "Unknown channel");
    var ev = new
    {
        id = Guid.NewGuid().ToString(),
        broadcaster_user_id = broadcaster.Id,
        broadcaster_user_login = broadcaster.Login,
        user_name = r.UserName,
        user_input = r.UserInput ?? "",
        status = "unfulfilled",
        reward = new { id = Guid.NewGuid().ToString(), title = r.RewardTitle },
        redeemed_at = DateTime.UtcNow
    };
    int reached = 0;
    foreach (var session in sessions.Values)
    {
        Subscription? sub;
        lock (session.Subscriptions)
            sub = session.Subscriptions.FirstOrDefault(s => s.Condition.BroadcasterUserId == broadcaster.Id);
        if (sub is not null && await session.SendAsync("notification", new { subscription = sub, @event = ev }, sub.Type))
            reached++;
    }
    return Results.Json(new { sessions = reached });
});

app.MapPost("/mock/reconnect", async (HttpContext ctx) =>
{
    int reached = 0;
    foreach (var session in sessions.Values)
        if (await session.SendAsync("session_reconnect", new
            {
                session = new { id = session.Id, status = "reconnecting", reconnect_url = $"ws://{ctx.Request.Host}/ws", connected_at = DateTime.UtcNow }
            }))
            reached++;
    return Results.Json(new { sessions = reached });
});

app.MapPost("/mock/revoke", async () =>
{
    int revoked = 0;
    foreach (var session in sessions.Values)
    {
        Subscription[] subs;
        lock (session.Subscriptions)
        {
            subs = [.. session.Subscriptions];
            session.Subscriptions.Clear();
        }
        foreach (var sub in subs)
            if (await session.SendAsync("revocation", new { subscription = sub with { Status = "authorization_revoked" } }, sub.Type))
                revoked++;
    }
    return Results.Json(new { subscriptions = revoked });
});

app.Run();

static IResult Error(int status, string message) =>
    Results.Json(new { error = ReasonPhrases.GetReasonPhrase(status), status, message }, statusCode: status);

record User(string Id, string Login, string Token);
record Condition(string BroadcasterUserId);
record Transport(string Method, string SessionId);
record SubscriptionRequest(string Type, string Version, Condition Condition, Transport Transport);
record Subscription(string Id, string Status, string Type, string Version, Condition Condition, Transport Transport, DateTime CreatedAt);
record Redemption(string Channel, string UserName, string? UserInput, string RewardTitle);

class Session(string id, WebSocket socket)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    private readonly SemaphoreSlim _sending = new(1, 1);

    public string Id => id;
    public List<Subscription> Subscriptions { get; } = [];

    // Sends one EventSub message; false when the socket is already gone.
    public async Task<bool> SendAsync(string type, object payload, string? subscriptionType = null)
    {
        var metadata = new
        {
            message_id = Guid.NewGuid().ToString(),
            message_type = type,
            message_timestamp = DateTime.UtcNow,
            subscription_type = subscriptionType,
            subscription_version = subscriptionType is null ? null : "1"
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { metadata, payload }, Json);
        await _sending.WaitAsync();
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
        {
            return false;
        }
        finally
        {
            _sending.Release();
        }
    }
}
