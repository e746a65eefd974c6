using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using ZalnoRix.Exceptions;
using ZalnoRix.InternalUtilities;
using LorroRo.Versioning;
using Newtonsoft.Json.Linq;

namespace ZalnoRix.LordeRenAPI;

/// <summary>
/// A logged-in LordeRen user's session. Made by <see cref="Login"/> or <see cref="LoginViaPIN"/>.
/// </summary>
public class LordeRenClient
{
    /// <summary>
    /// The newest LordeRen version this library was written for.
    /// </summary>
    public static SimpleVersion LatestVersion { get; } = new(1, 3, 1);

    /// <summary>
    /// Shared with any administrator made from this client, so both act on one session.
    /// </summary>
    internal LordeRenRequestHelper _helper { get; }

    public LordeRenUser User { get; }

    internal string SessionID { get; }

    /// <summary>
    /// When the session ends, in Unix seconds (UTC).
    /// </summary>
    public long SessionExpiry { get; private set; }

    /// <summary>
    /// Reads the helper's session, so a logout through any client sharing it counts here too.
    /// </summary>
    public bool IsAuthenticated =>
        _helper.SessionID is not null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < SessionExpiry;

    private protected LordeRenClient(
        LordeRenUser user,
        string sessionID,
        long expiry,
        LordeRenRequestHelper helper)
    {
        User = user;
        SessionID = sessionID;
        SessionExpiry = expiry;
        _helper = helper;
        _helper.SessionID = sessionID;
        _helper.User = user;
    }

    /// <summary>
    /// Logs in by password; null when the credentials are wrong.
    /// </summary>
    public static async Task<LordeRenClient?> Login(ConnectionSettings settings, string username, string password)
    {
        var helper = new LordeRenRequestHelper(settings);
        return await FromLoginResponse(helper, await helper.SendLoginRequest(username, password));
    }

    /// <summary>
    /// True when the user has a PIN and this device has logged in to them by password before.
    /// </summary>
    public static async Task<bool> CanLoginViaPIN(ConnectionSettings settings, string username)
    {
        var response = await new LordeRenRequestHelper(settings).SendCanLoginViaPINRequest(username);
        await response.ValidateStatus(200);
        var body = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(body);

        var can_login = body["canLogin"]?.ToObject<bool>();
        ThrowIfAnyFieldIsNull(can_login);
        return can_login!.Value;
    }

    /// <summary>
    /// Logs in by PIN; null when the PIN is wrong or this device may not use it.
    /// </summary>
    public static async Task<LordeRenClient?> LoginViaPIN(ConnectionSettings settings, string username, string pin)
    {
        var helper = new LordeRenRequestHelper(settings);
        return await FromLoginResponse(helper, await helper.SendPINLoginRequest(username, pin));
    }

    private static async Task<LordeRenClient?> FromLoginResponse(LordeRenRequestHelper helper, HttpResponseMessage response)
    {
        // Wrong credentials are an answer, not a failure.
        await response.ValidateStatus([200, 401]);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }

        var body = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(body);

        var session_id = body["sessionID"]?.ToObject<string?>();
        var expiry = body["expiry"]?.ToObject<long>();
        ThrowIfAnyFieldIsNull(session_id, expiry);

        return new(ReadUser(body["user"]), session_id!, expiry!.Value, helper);
    }

    /// <summary>
    /// Pushes the session expiry back and keeps the new one.
    /// </summary>
    public async Task ExtendSession()
    {
        var response = await _helper.SendExtendSessionRequest();
        await response.ValidateStatus(200);
        var body = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(body);

        var expiry = body["expiry"]?.ToObject<long>();
        ThrowIfAnyFieldIsNull(expiry);
        SessionExpiry = expiry!.Value;
    }

    /// <summary>
    /// Ends the session. It counts as ended here even if the server then reports an error.
    /// </summary>
    public async Task Logout()
    {
        var response = await _helper.SendLogoutRequest();
        _helper.SessionID = null;
        await response.ValidateStatus(204);
    }

    /// <summary>
    /// An administrator client on this session, or null when the user is not an administrator.
    /// </summary>
    public Task<LordeRenAdministrator?> TryElevate() => LordeRenAdministrator.FromLordeRenClient(this);

    public async Task<int> GetBalance()
    {
        var response = await _helper.SendGetBalanceRequest();
        await response.ValidateStatus(200);
        var body = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(body);

        var balance = body["balance"]?.ToObject<int>();
        ThrowIfAnyFieldIsNull(balance);
        return balance!.Value;
    }

    /// <summary>
    /// Throws <see cref="NotFoundException"/> when there is no such user.
    /// </summary>
    public async Task<LordeRenUser> GetUser(Guid uuid) => await ReadUserResponse(await _helper.SendGetUserByUuid(uuid));

    /// <summary>
    /// Throws <see cref="NotFoundException"/> when there is no such user.
    /// </summary>
    public async Task<LordeRenUser> GetUser(string username) => await ReadUserResponse(await _helper.SendGetUserByUsername(username));

    private static async Task<LordeRenUser> ReadUserResponse(HttpResponseMessage response)
    {
        await response.ValidateStatus(200);
        var body = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(body);
        return ReadUser(body);
    }

    private static LordeRenUser ReadUser(JToken? json)
    {
        var uuid = json?["uuid"]?.ToObject<Guid>();
        var username = json?["username"]?.ToObject<string?>();
        ThrowIfAnyFieldIsNull(uuid, username);
        return new(uuid!.Value, username!);
    }

    public async Task<bool> HasPIN()
    {
        var response = await _helper.SendCheckForPINRequest();
        await response.ValidateStatus(200);
        var body = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(body);

        var has_pin = body["hasPIN"]?.ToObject<bool>();
        ThrowIfAnyFieldIsNull(has_pin);
        return has_pin!.Value;
    }

    /// <summary>
    /// Sets the PIN, or removes it when null. Throws <see cref="ArgumentException"/> when the server
    /// rejects the PIN (it must be 4 to 8 digits).
    /// </summary>
    public async Task SetPIN(string? pin)
    {
        if (pin is null)
        {
            var delete_response = await _helper.SendDeletePINRequest();
            await delete_response.ValidateStatus(204);
            return;
        }

        var response = await _helper.SendSetPINRequest(pin);
        await response.ValidateStatus([204, 400]);
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            throw new ArgumentException("The PIN must be between 4 and 8 digits long.", nameof(pin));
        }
    }

    /// <summary>
    /// Pays the user; the payer's new balance, or null when funds are short.
    /// </summary>
    public async Task<int?> Pay(LordeRenUser user, int amount)
    {
        var response = await _helper.SendPayRequest(user, amount);
        await response.ValidateStatus([200, 402]);
        if (response.StatusCode == HttpStatusCode.PaymentRequired)
        {
            return null;
        }

        var body = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(body);

        var balance = body["balance"]?.ToObject<int>();
        ThrowIfAnyFieldIsNull(balance);
        return balance;
    }

    /// <summary>
    /// Claims a code; null when it is unknown (404), already claimed (409) or expired (410).
    /// </summary>
    public async Task<RedeemResult?> Redeem(string code)
    {
        var response = await _helper.SendRedeemRequest(code);
        await response.ValidateStatus([200, 404, 409, 410]);
        if (response.StatusCode != HttpStatusCode.OK)
        {
            return null;
        }

        var body = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(body);

        var old_balance = body["oldBalance"]?.ToObject<int>();
        var new_balance = body["newBalance"]?.ToObject<int>();
        var amount = body["amountRedeemed"]?.ToObject<int>();
        // A code may carry no message.
        var message = body["message"]?.ToObject<string?>();
        ThrowIfAnyFieldIsNull(old_balance, new_balance, amount);

        return new(old_balance!.Value, new_balance!.Value, amount!.Value, message!);
    }

    private protected static void ThrowIfBodyNull([NotNull] JObject? body)
    {
        if (body is null)
        {
            throw new ClientFailureException("The server sent no response body.");
        }
    }

    private protected static void ThrowIfAnyFieldIsNull(params object?[] fields)
    {
        if (fields.Any(field => field is null))
        {
            throw new ClientFailureException("The response body is missing a required field.");
        }
    }
}
