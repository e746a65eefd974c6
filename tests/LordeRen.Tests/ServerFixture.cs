// Shared test fixture: runs the ZalnoRix server stand-in (stubs/ZalnoRixServer) in-process on a free loopback port.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZalnoRixServer;

namespace LordeRen.Tests;

/// <summary>
/// One running stand-in server, seeded from its seed.json; extra arguments such as
/// "--downloads &lt;dir&gt;" go to ServerProgram.Build.
/// </summary>
public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandInServer(WebApplication app)
    {
        _app = app;
        // Port 0 binds a free port; the address list holds the real one once started.
        BaseUrl = app.Urls.First().TrimEnd('/');
    }

    /// <summary>
    /// For example "http://127.0.0.1:45123", without a trailing slash.
    /// </summary>
    public string BaseUrl { get; }

    /// <summary>
    /// The live in-memory state, for tests that must set up what no route can (e.g. an expired session).
    /// </summary>
    public ServerState State => _app.Services.GetRequiredService<ServerState>();

    public string AdminToken => State.AdminToken;

    public static async Task<StandInServer> StartAsync(params string[] args)
    {
        var app = ServerProgram.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await app.StartAsync();
        return new StandInServer(app);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>
/// One server shared by the "server" collection. Tests that need a pristine state start their own
/// with StartFresh and dispose it.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public StandInServer Server { get; private set; } = null!;
    public string BaseUrl => Server.BaseUrl;
    public string AdminToken => Server.AdminToken;

    public Task<StandInServer> StartFresh(params string[] args) => StandInServer.StartAsync(args);

    public async Task InitializeAsync() => Server = await StandInServer.StartAsync();

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
