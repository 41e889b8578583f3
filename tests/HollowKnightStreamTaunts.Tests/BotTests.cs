/*
 * Runs the real bot and the Twitch stub as separate dotnet processes and judges the bot by its
 * console output, its exit code and the taunt file it writes. Each test owns a temporary folder:
 * StartBot copies the built bot into a numbered subfolder with a generated appsettings.json but
 * runs it with the temporary folder as working directory, which is where TauntFile looks. Every
 * started process is kept in _procs so Dispose can kill it before the folder is deleted. Proc
 * collects stdout under a lock, and its waits poll that text with a 30 s deadline.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Xunit;

namespace HollowKnightStreamTaunts.Tests;

/// <summary>
/// Each test starts the built bot with dotnet from a folder of its own, with appsettings.json
/// beside it, the way a user runs it; from job 2 on, against stubs/TwitchStub on a free port.
/// </summary>
public sealed class BotTests : IDisposable
{
    /// <summary>
    /// These must match the ClientId and a user Token in the stub's configuration, or every Helix
    /// call gets 401.
    /// </summary>
    private const string ClientId = "stubclientid4k2m9x7q1w8e3r5t6y";
    private const string Token = "stubtokencaminante7h3k9d2q5w8z";
    /// <summary>
    /// Token of a user the stub knows who is not caminante, so the request passes the 401 check and
    /// fails with 403 at the broadcaster check.
    /// </summary>
    private const string OtherUsersToken = "stubtokentejedora4m8p1x6c3v9b";
    private static readonly string Bin = AppContext.BaseDirectory;

    private readonly string _dir = Directory.CreateTempSubdirectory("bot").FullName;
    private readonly List<Proc> _procs = [];
    private readonly HttpClient _http = new();

    public void Dispose()
    {
        // Processes are killed first so that no running bot or stub still holds files in the
        // folder while it is deleted.
        _procs.ForEach(p => p.Stop());
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Job1_RefusesMissingInvalidOrUnfilledConfig()
    {
        // Three failures in turn: no appsettings.json at all, truncated JSON, and the example
        // settings with their values left unfilled.
        await AssertEndsWithAsync(null, "Falta appsettings.json");
        await AssertEndsWithAsync("{ \"Twitch\": ", "appsettings.json inválido");
        await AssertEndsWithAsync(File.ReadAllText(Setting("Example")), "Completá ClientId, OAuth y TauntFile");
    }

    [Fact]
    public async Task Job2_ResolvesChannelOrEndsOnUnknownChannelAndToken()
    {
        var stub = await StartStubAsync();
        var bot = StartBot(Config(stub, "caminante", Token));
        await bot.WaitForAsync("(id 141981764)");
        // The stub answers an unknown login with empty data, while an unknown token is refused by
        // its Helix check with 401.
        await AssertEndsWithAsync(Config(stub, "nadie", Token), "no encontrado");
        await AssertEndsWithAsync(Config(stub, "caminante", "tokendesconocido"), "No pude resolver el canal/token");
    }

    [Fact]
    public async Task Job3And4_SubscribesAndWritesAcceptedRedemptions()
    {
        var stub = await StartStubAsync();
        // A token of another user than the broadcaster is refused, and the bot logs it.
        await StartBot(Config(stub, "caminante", OtherUsersToken)).WaitForAsync("Falló la suscripción (403)");
        // The stub compares the header with "Bearer " plus the bare token, so this run subscribes
        // only if the bot drops the oauth: prefix.
        var bot = StartBot(Config(stub, "caminante", "oauth:" + Token, rewardTitle: "Taunt"));
        await bot.WaitForAsync("Suscripto");

        await RedeemAsync(stub, "  hola ñandú  ", "Taunt");
        await bot.WaitForAsync("[canje]");
        // Comparing bytes means the surrounding spaces must be trimmed and the file written as
        // UTF-8 with no byte order mark.
        Assert.Equal(Encoding.UTF8.GetBytes("hola ñandú"), File.ReadAllBytes(TauntFile));

        // Another reward is ignored; a blank text with the filter's title in other case writes that title.
        await RedeemAsync(stub, "ignorado", "Otra");
        await RedeemAsync(stub, " ", "TAUNT");
        // Counts are totals in the output, so 2 is reached only by the second accepted redemption;
        // a log line for the "Otra" one would end the wait early and fail the next check.
        await bot.WaitForAsync("[canje]", 2);
        Assert.Equal("TAUNT", File.ReadAllText(TauntFile));
        Assert.DoesNotContain("ignorado", bot.Output);
    }

    [Fact]
    public async Task Job5_StaysSubscribedAfterReconnectAndRevocation()
    {
        var stub = await StartStubAsync();
        var bot = StartBot(Config(stub, "caminante", Token));
        await bot.WaitForAsync("Suscripto");

        await _http.PostAsync(stub + "/mock/reconnect", null);
        // A second "Suscripto" shows the bot subscribed again on the connection it moved to.
        await bot.WaitForAsync("Suscripto", 2);
        await RedeemAsync(stub, "tras reconectar", "Taunt");
        await bot.WaitForAsync("[canje]");
        Assert.Equal("tras reconectar", File.ReadAllText(TauntFile));

        await _http.PostAsync(stub + "/mock/revoke", null);
        // Revocation empties the stub's subscriptions, so the bot has to subscribe a third time.
        await bot.WaitForAsync("Suscripto", 3);
        await RedeemAsync(stub, "tras revocar", "Taunt");
        await bot.WaitForAsync("[canje]", 2);
        Assert.Equal("tras revocar", File.ReadAllText(TauntFile));
        // Both moves happen without a dropped connection and its 5 s retry.
        Assert.DoesNotContain("Conexión caída", bot.Output);
    }

    private string TauntFile => Path.Combine(_dir, "taunts", "taunt.txt");

    /// <summary>
    /// Single throws when the key is absent or repeated in the assembly metadata.
    /// </summary>
    private static string Setting(string key) =>
        typeof(BotTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    private static string Config(string stub, string channel, string oauth, string rewardTitle = "") => JsonSerializer.Serialize(new
    {
        Twitch = new { ClientId, OAuth = oauth, Channel = channel, HelixUrl = stub + "/helix", EventSubUrl = stub.Replace("http", "ws") + "/ws" },
        RewardTitle = rewardTitle,
        TauntFile = "taunts/taunt.txt"
    });

    // Copies the built bot into a fresh folder with the given appsettings.json (none when null).
    private Proc StartBot(string? appsettings)
    {
        // _procs.Count also counts stubs, so each started process gets a distinct folder name.
        var dir = Directory.CreateDirectory(Path.Combine(_dir, "bot" + _procs.Count)).FullName;
        foreach (var file in Directory.GetFiles(Bin, "HollowKnightStreamTaunts.*"))
            if (!file.Contains(".Tests."))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        if (appsettings != null)
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), appsettings);
        return Start(_dir, Path.Combine(dir, "HollowKnightStreamTaunts.dll"));
    }

    private async Task AssertEndsWithAsync(string? appsettings, string message)
    {
        var bot = StartBot(appsettings);
        Assert.Equal(1, await bot.ExitCodeAsync());
        Assert.Contains(message, bot.Output);
    }

    private async Task<string> StartStubAsync()
    {
        // Port 0 makes the system pick a free port; the listener is stopped to free it for the
        // stub, which binds it again shortly after.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var stubDir = Setting("StubDir");
        // ASP.NET Core prints "Now listening" once the server accepts requests, so no request is
        // sent before that.
        await Start(stubDir, Path.Combine(stubDir, "TwitchStub.dll"), "--urls", url).WaitForAsync("Now listening");
        return url;
    }

    private async Task RedeemAsync(string stub, string text, string reward) =>
        (await _http.PostAsJsonAsync(stub + "/mock/redemptions",
            new { channel = "caminante", user_name = "Ana", user_input = text, reward_title = reward })).EnsureSuccessStatusCode();

    private Proc Start(string workDir, params string[] args)
    {
        var proc = new Proc(workDir, args);
        _procs.Add(proc);
        return proc;
    }

    private sealed class Proc
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        public Proc(string workDir, string[] args)
        {
            var info = new ProcessStartInfo("dotnet", args)
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            _process = Process.Start(info)!;
            // Output arrives on another thread; the lock keeps reads in Output consistent, and the
            // null Data that marks the end adds an empty line.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public async Task WaitForAsync(string text, int times = 1)
        {
            var deadline = DateTime.UtcNow + Timeout;
            // Splitting gives one more part than there are matches: with "Suscripto" printed once
            // there are 2 parts, so times 2 keeps waiting until a second one appears.
            while (Output.Split(text).Length <= times)
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException($"No apareció \"{text}\" x{times}:\n{Output}");
                await Task.Delay(50);
            }
        }

        public async Task<int> ExitCodeAsync()
        {
            using var cts = new CancellationTokenSource(Timeout);
            // On timeout this throws OperationCanceledException, which fails the test instead of
            // hanging.
            await _process.WaitForExitAsync(cts.Token);
            return _process.ExitCode;
        }

        public void Stop()
        {
            // Kill(true) also ends the processes that dotnet started.
            if (!_process.HasExited)
                _process.Kill(true);
        }
    }
}
