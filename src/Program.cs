/*
 * Reads settings from appsettings.json beside the executable, resolves the channel's numeric id
 * through Helix when none is configured, then keeps an EventSub WebSocket session alive in an
 * endless loop. Each session waits for session_welcome, subscribes to point redemptions with that
 * session's id, and writes each accepted redemption's text into the configured file. The static
 * fields filled by LoadConfig are shared state read by every later step, so LoadConfig must
 * succeed first. A session returns the URL for the next one, and any exception restarts from the
 * welcome URL after 5 seconds.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Net.Http.Headers;

namespace HollowKnightStreamTaunts;

/// <summary>
/// Bot de Twitch para Hollow Knight Stream Taunts.
///
/// Se conecta a EventSub por WebSocket y escucha los canjes de puntos de canal
/// ("channel.channel_points_custom_reward_redemption.add"). Cuando alguien canjea una
/// recompensa, guarda el texto en un archivo.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Not const because LoadConfig replaces this and HelixUrl when EventSubUrl or HelixUrl are
    /// present in the Twitch section.
    /// </summary>
    private static string WelcomeUrl = "wss://eventsub.wss.twitch.tv/ws";
    private static string HelixUrl = "https://api.twitch.tv/helix";
    private const string RedemptionType = "channel.channel_points_custom_reward_redemption.add";

    private static string? _clientId;
    private static string? _oauth;
    private static string? _channel;
    private static string? _broadcasterId;
    /// <summary>
    /// Null or blank accepts every reward; otherwise only a reward whose title matches ignoring
    /// case is written.
    /// </summary>
    private static string? _rewardFilter;
    private static string? _tauntFile;

    private static async Task<int> Main()
    {
        Console.OutputEncoding = Encoding.UTF8;

        if (!LoadConfig())
            return 1;

        using var http = new HttpClient();
        // The client id and bearer token go on every Helix request made through this client;
        // LoadConfig has already rejected blank values.
        http.DefaultRequestHeaders.Add("Client-Id", _clientId!);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _oauth);

        try
        {
            // The Helix lookup runs only when BroadcasterId is missing or blank; any failure here
            // ends the program with exit code 1.
            if (string.IsNullOrWhiteSpace(_broadcasterId))
                _broadcasterId = await ResolveBroadcasterIdAsync(http, _channel!);

            Console.WriteLine($"[bot] Canal '{_channel}' (id {_broadcasterId}). Escribiendo en: {_tauntFile}");
            if (!string.IsNullOrWhiteSpace(_rewardFilter))
                Console.WriteLine($"[bot] Solo reacciono al reward: \"{_rewardFilter}\"");
        }
        catch (Exception e)
        {
            Console.WriteLine($"[bot] No pude resolver el canal/token: {e.Message}");
            Console.WriteLine("      Revisá ClientId, el token (scope channel:read:redemptions) y el nombre del canal.");
            return 1;
        }

        // Conexión WebSocket con reconexión automática.
        var url = WelcomeUrl;
        while (true)
        {
            try
            {
                // A reconnect_url returned by the session is used as-is for the next connection; a
                // thrown exception instead resets to WelcomeUrl.
                url = await RunSessionAsync(http, url);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[bot] Conexión caída: {e.Message}. Reintento en 5s...");
                url = WelcomeUrl;
                await Task.Delay(5000);
            }
        }
    }

    // Maneja una sesión de WebSocket. Devuelve la URL a usar en la próxima sesión
    // (la de reconexión, o la de bienvenida para arrancar de cero).
    private static async Task<string> RunSessionAsync(HttpClient http, string url)
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(url), CancellationToken.None);
        Console.WriteLine("[bot] Conectado a EventSub. Esperando bienvenida...");

        bool subscribed = false;
        // A message larger than 16 KiB arrives over several receives, which are appended to sb
        // until EndOfMessage.
        var buffer = new byte[16 * 1024];
        var sb = new StringBuilder();
        // The decoder keeps the bytes of a character split across two receives until the rest arrives.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized to the most chars 16384 bytes can decode to, so GetChars never runs out of room.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        // Silence longer than the session_welcome's keepalive_timeout_seconds (10 s until then) plus
        // 5 s means the connection dropped without a close: the receive is cancelled and the session fails.
        int keepaliveSeconds = 10;

        while (ws.State == WebSocketState.Open)
        {
            sb.Clear();
            WebSocketReceiveResult result;
            do
            {
                // A new token per receive restarts the timer for each fragment; with a keepalive
                // of 10 the limit is 15 s, and cancellation throws into Main's retry.
                using var silence = new CancellationTokenSource(TimeSpan.FromSeconds(keepaliveSeconds + 5));
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), silence.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The close is answered, and returning WelcomeUrl makes the next session start
                    // fresh.
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return WelcomeUrl;
                }
                // Passing EndOfMessage as flush makes the decoder emit any held bytes at the end
                // of each message.
                sb.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
            } while (!result.EndOfMessage);

            using var doc = JsonDocument.Parse(sb.ToString());
            var root = doc.RootElement;
            // Every message must carry metadata.message_type; a missing property throws and fails
            // the session.
            var type = root.GetProperty("metadata").GetProperty("message_type").GetString();

            switch (type)
            {
                case "session_welcome":
                {
                    var sessionId = root.GetProperty("payload").GetProperty("session").GetProperty("id").GetString()!;
                    // For example, a keepalive_timeout_seconds of 30 raises the silence limit to
                    // 35 s for the following receives.
                    keepaliveSeconds = root.GetProperty("payload").GetProperty("session").GetProperty("keepalive_timeout_seconds").GetInt32();
                    // The flag is local to this call, so every new session, including one opened
                    // on a reconnect URL, subscribes once on its first welcome.
                    if (!subscribed)
                    {
                        // A rejected subscription is only logged, so the session keeps running
                        // without receiving notifications.
                        await SubscribeAsync(http, sessionId);
                        subscribed = true;
                    }
                    break;
                }
                case "session_keepalive":
                    break;
                case "notification":
                    // HandleNotification catches its own errors, so a malformed event does not
                    // drop the connection.
                    HandleNotification(root.GetProperty("payload"));
                    break;
                case "session_reconnect":
                {
                    var newUrl = root.GetProperty("payload").GetProperty("session").GetProperty("reconnect_url").GetString();
                    Console.WriteLine("[bot] Twitch pidió reconectar.");
                    // Returning disposes the current socket and the loop in Main connects to the
                    // new URL.
                    return string.IsNullOrEmpty(newUrl) ? WelcomeUrl : newUrl;
                }
                case "revocation":
                    Console.WriteLine("[bot] La suscripción fue revocada (¿token vencido?). Reconecto.");
                    return WelcomeUrl;
            }
        }
        // Reached when the socket leaves the Open state without a close message being received.
        return WelcomeUrl;
    }

    private static void HandleNotification(JsonElement payload)
    {
        try
        {
            var ev = payload.GetProperty("event");
            // user_name and user_input may be absent or null and become empty; reward.title is
            // required and a missing one is caught and logged.
            string user = ev.TryGetProperty("user_name", out var u) ? u.GetString() ?? "" : "";
            string input = ev.TryGetProperty("user_input", out var i) ? i.GetString() ?? "" : "";
            string rewardTitle = ev.GetProperty("reward").GetProperty("title").GetString() ?? "";

            if (!string.IsNullOrWhiteSpace(_rewardFilter) &&
                !string.Equals(rewardTitle, _rewardFilter, StringComparison.OrdinalIgnoreCase))
                return;

            // Si la recompensa no pide texto, usamos el título como lo que la gente va a leer.
            string taunt = !string.IsNullOrWhiteSpace(input) ? input.Trim() : rewardTitle;
            // Input "  hola " gives "hola"; blank input with title "Burla" gives "Burla"; both
            // blank writes nothing.
            if (string.IsNullOrWhiteSpace(taunt))
                return;

            // The whole file is replaced with UTF-8 without a BOM, so it holds only the latest
            // taunt.
            File.WriteAllText(_tauntFile!, taunt, new UTF8Encoding(false));
            Console.WriteLine($"[canje] {user}: \"{taunt}\"  (reward: {rewardTitle})");
        }
        catch (Exception e)
        {
            Console.WriteLine("[bot] No pude procesar el canje: " + e.Message);
        }
    }

    private static async Task SubscribeAsync(HttpClient http, string sessionId)
    {
        // Serialized with the anonymous member names as written, which produce the snake_case
        // fields Helix expects.
        var body = new
        {
            type = RedemptionType,
            version = "1",
            condition = new { broadcaster_user_id = _broadcasterId },
            transport = new { method = "websocket", session_id = sessionId }
        };
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // A non-success status does not throw here; SubscribeAsync only reports it.
        var resp = await http.PostAsync(HelixUrl + "/eventsub/subscriptions", content);
        var text = await resp.Content.ReadAsStringAsync();

        if (resp.IsSuccessStatusCode)
            Console.WriteLine("[bot] Suscripto a los canjes de puntos. ¡Listo, canjeá para probar!");
        else
            Console.WriteLine($"[bot] Falló la suscripción ({(int)resp.StatusCode}): {text}");
    }

    private static async Task<string> ResolveBroadcasterIdAsync(HttpClient http, string login)
    {
        // The login is URL-escaped so characters like spaces or ampersands cannot break the query
        // string.
        var resp = await http.GetAsync(HelixUrl + "/users?login=" + Uri.EscapeDataString(login));
        var text = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"helix/users {(int)resp.StatusCode}: {text}");
        using var doc = JsonDocument.Parse(text);
        var data = doc.RootElement.GetProperty("data");
        // An empty data array means no user with that login exists.
        if (data.GetArrayLength() == 0)
            throw new Exception($"canal '{login}' no encontrado");
        return data[0].GetProperty("id").GetString()!;
    }

    private static bool LoadConfig()
    {
        // Looked up next to the executable, not in the current working directory.
        string cfgPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(cfgPath))
        {
            Console.WriteLine("[bot] Falta appsettings.json. Copiá appsettings.example.json a appsettings.json y completá tus datos.");
            return false;
        }
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(cfgPath));
            var root = doc.RootElement;
            var tw = root.GetProperty("Twitch");
            _clientId = Get(tw, "ClientId");
            // Every "oauth:" occurrence is removed and whitespace trimmed, so a chat-style token
            // also works as a bearer token.
            _oauth = (Get(tw, "OAuth") ?? "").Replace("oauth:", "").Trim();
            _channel = Get(tw, "Channel");
            _broadcasterId = Get(tw, "BroadcasterId");
            // A missing key keeps the default; a non-string value makes GetString throw, which is
            // reported as an invalid file.
            WelcomeUrl = Get(tw, "EventSubUrl") ?? WelcomeUrl;
            HelixUrl = Get(tw, "HelixUrl") ?? HelixUrl;
            _rewardFilter = Get(root, "RewardTitle");
            _tauntFile = Get(root, "TauntFile");
        }
        catch (Exception e)
        {
            Console.WriteLine("[bot] appsettings.json inválido: " + e.Message);
            return false;
        }
        // Values starting with "<" count as unfilled placeholders; Channel is not checked here.
        if (string.IsNullOrWhiteSpace(_clientId) || _clientId.StartsWith("<") ||
            string.IsNullOrWhiteSpace(_oauth) || _oauth.StartsWith("<") ||
            string.IsNullOrWhiteSpace(_tauntFile))
        {
            Console.WriteLine("[bot] Completá ClientId, OAuth y TauntFile en appsettings.json.");
            return false;
        }
        // Errors are ignored, including the one for a bare file name whose directory is empty; a
        // later write failure is logged by HandleNotification.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_tauntFile)!); } catch { }
        return true;
    }

    /// <summary>
    /// A missing property or a JSON null yields null; any other non-string value throws.
    /// </summary>
    private static string? Get(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) ? v.GetString() : null;
}
