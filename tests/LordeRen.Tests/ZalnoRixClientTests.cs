using Xunit;
using ZalnoRix;
using ZalnoRix.Exceptions;
using ZalnoRix.LordeRenAPI;

namespace LordeRen.Tests;

/// <summary>
/// The LordeRen client calls the shell makes, each against a fresh stand-in server seeded with
/// alice (100, PIN 1234), bob (50) and admin.
/// </summary>
[Collection("server")]
public class ZalnoRixClientTests(ServerFixture fixture) : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private StandInServer _server = null!;

    private ConnectionSettings Settings => new() { IP = _server.BaseUrl };

    public async Task InitializeAsync() => _server = await fixture.StartFresh();

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// The null-forgiving operator assumes success, which holds for the seeded accounts.
    /// </summary>
    private async Task<LordeRenClient> LoginAs(string username)
        => (await LordeRenClient.Login(Settings, username, username + "-pass"))!;

    [Fact]
    public async Task Login_ByPassword_GivesASession_OrNullForWrongCredentials()
    {
        var client = await LordeRenClient.Login(Settings, "alice", "alice-pass");

        Assert.NotNull(client);
        Assert.Equal("alice", client.User.Username);
        Assert.True(client.IsAuthenticated);
        Assert.Null(await LordeRenClient.Login(Settings, "alice", "wrong"));
        Assert.Null(await LordeRenClient.Login(Settings, "nobody", "alice-pass"));
    }

    [Fact]
    public async Task LoginViaPIN_NeedsAnEarlierPasswordLoginFromThisDevice()
    {
        // Before any password login from this device, PIN login is refused even with alice's
        // correct PIN.
        Assert.False(await LordeRenClient.CanLoginViaPIN(Settings, "alice"));
        Assert.Null(await LordeRenClient.LoginViaPIN(Settings, "alice", "1234"));

        await LoginAs("alice");

        Assert.True(await LordeRenClient.CanLoginViaPIN(Settings, "alice"));
        Assert.Null(await LordeRenClient.LoginViaPIN(Settings, "alice", "4321"));
        var client = await LordeRenClient.LoginViaPIN(Settings, "alice", "1234");
        Assert.Equal("alice", client?.User.Username);
        Assert.Equal(100, await client!.GetBalance());
    }

    [Fact]
    public async Task GetUser_FindsByNameAndUuid_AndThrowsNotFoundOtherwise()
    {
        var client = await LoginAs("alice");

        var bob = await client.GetUser("bob");
        Assert.Equal(bob, await client.GetUser(bob.Uuid));
        await Assert.ThrowsAsync<NotFoundException>(() => client.GetUser("nobody"));
        await Assert.ThrowsAsync<NotFoundException>(() => client.GetUser(Guid.NewGuid()));
    }

    [Fact]
    public async Task Pay_MovesFunds_AndGivesNullWhenFundsAreShort()
    {
        var alice = await LoginAs("alice");
        var bob = await alice.GetUser("bob");

        // Pay returns the payer's new balance: 100 - 30 = 70; then 71 exceeds 70, so it gives null
        // and moves nothing, and bob ends at 50 + 30 = 80.
        Assert.Equal(70, await alice.Pay(bob, 30));
        Assert.Null(await alice.Pay(bob, 71));
        Assert.Equal(70, await alice.GetBalance());
        Assert.Equal(80, await (await LoginAs("bob")).GetBalance());
    }

    [Fact]
    public async Task Redeem_ClaimsACodeOnce_AndGivesNullForUnknownOrExpiredCodes()
    {
        var client = await LoginAs("alice");

        var result = await client.Redeem("WELCOME10");

        // The numbers trace alice's seeded 100 plus 10, giving 110, the balance checked at the
        // end.
        Assert.Equal(new RedeemResult(100, 110, 10, "Welcome to LordeRen!"), result);
        // A code can be claimed only once, so a second redeem gives null and leaves the balance
        // unchanged.
        Assert.Null(await client.Redeem("WELCOME10"));
        Assert.Null(await client.Redeem("LAUNCH2023"));
        Assert.Null(await client.Redeem("NO-SUCH-CODE"));
        Assert.Equal(110, await client.GetBalance());
    }

    [Fact]
    public async Task SetPIN_SetsAndRemoves_AndRejectsABadPIN()
    {
        var client = await LoginAs("bob");
        Assert.False(await client.HasPIN());

        // A non-digit and a three-digit PIN both throw before any PIN is set; the five-digit 56789
        // is accepted and null removes the PIN.
        await Assert.ThrowsAsync<ArgumentException>(() => client.SetPIN("12a4"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.SetPIN("123"));
        Assert.False(await client.HasPIN());

        await client.SetPIN("56789");
        Assert.True(await client.HasPIN());
        await client.SetPIN(null);
        Assert.False(await client.HasPIN());
    }

    [Fact]
    public async Task Logout_EndsTheSession_HereAndOnTheServer()
    {
        var client = await LoginAs("alice");

        await client.Logout();

        // Logout clears IsAuthenticated locally, and the server then rejects the ended session
        // with UnauthorizedActionException.
        Assert.False(client.IsAuthenticated);
        await Assert.ThrowsAsync<UnauthorizedActionException>(() => client.GetBalance());
    }

    [Fact]
    public async Task TryElevate_IsNullForAUser_AndSharesTheSessionForAnAdministrator()
    {
        // A plain user cannot elevate, so TryElevate gives null rather than throwing.
        Assert.Null(await (await LoginAs("alice")).TryElevate());

        var client = await LoginAs("admin");
        var admin = await client.TryElevate();

        Assert.NotNull(admin);
        Assert.Equal(client.User, admin.User);
        await client.Logout();
        // The elevated object shares the session, so logging out the plain client also ends it.
        Assert.False(admin.IsAuthenticated);
    }

    [Fact]
    public async Task Administrator_CreatesViewsSetsBalanceAndDeletesAccounts()
    {
        var client = await LoginAs("admin");
        var admin = (await client.TryElevate())!;

        var uuid = await admin.CreateAccount("carol", "carol-pass");
        Assert.NotNull(uuid);
        // A second account under a taken username gives null.
        Assert.Null(await admin.CreateAccount("carol", "other"));
        var carol = await client.GetUser(uuid.Value);

        await admin.SetBalance(carol, 40);
        // Without include_flags the last field is null; with it, alice's seeded flag is returned.
        Assert.Equal(new UncensoredLordeRenUser(uuid.Value, "carol", 40, false, null), await admin.ViewUserAsAdministrator(carol));
        var alice = await admin.ViewUserAsAdministrator(await client.GetUser("alice"), include_flags: true);
        Assert.Equal("beta-tester", alice?.Flags);

        await admin.DeleteAccount(carol);
        await Assert.ThrowsAsync<NotFoundException>(() => client.GetUser("carol"));
        // After deletion, lookup throws, the admin view gives null and login fails.
        Assert.Null(await admin.ViewUserAsAdministrator(carol));
        Assert.Null(await LordeRenClient.Login(Settings, "carol", "carol-pass"));
    }
}
