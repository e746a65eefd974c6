using System.Diagnostics.CodeAnalysis;
using System.Net;
using ZalnoRix.Exceptions;
using ZalnoRix.InternalUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalnoRix.LordeRenAPI;

/// <summary>
/// An LordeRen client which can also send requests that require administrator
/// privileges, which can be requested using
/// <see cref="LordeRenClient.IsCurrentUserAdministrator"/>.
/// </summary>
public sealed class LordeRenAdministrator : LordeRenClient
{
    private LordeRenAdministrator(
        LordeRenUser user,
        string sessionID,
        long expiry,
        LordeRenRequestHelper helper)
    : base(user, sessionID, expiry, helper)
    { }

    /// <summary>
    /// Returns null only on 401; any other status is accepted here without further checks.
    /// </summary>
    internal static async Task<LordeRenAdministrator?> FromLordeRenClient(LordeRenClient base_client)
    {
        // The session is extended first so the admin check runs on a live session, and the new
        // client copies its expiry.
        await base_client.ExtendSession();

        var response = await base_client._helper.SendAdminCheckRequest();
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }

        // The new client shares the helper and session of the base client, so both act on the same
        // session.
        return new(
            base_client.User,
            base_client.SessionID,
            base_client.SessionExpiry,
            base_client._helper);
    }

    /// <summary>
    /// Create an account with a given username and password.
    /// </summary>
    /// <param name="username">The username of the account to create.</param>
    /// <param name="password">The password of the account to create.</param>
    /// <returns>
    /// An <see cref="Guid"/> with the UUID of the created account if it
    /// has been successfully created. Otherwise, <see langword="null"/>.
    /// </returns>
    /// <exception cref="ClientFailureException">
    /// An error occurred in the client.
    /// </exception>
    /// <exception cref="IncompatibleServerException">
    /// The server does not support this request.
    /// </exception>
    /// <exception cref="RequestFailureException">
    /// An error occurred while making the request.
    /// </exception>
    /// <exception cref="RequestTimeoutException">
    /// The request timed out.
    /// </exception>
    /// <exception cref="RequestTooLargeException">
    /// The request was too large.
    /// </exception>
    /// <exception cref="RequestTooLongException">
    /// The request took too long to complete.
    /// </exception>
    /// <exception cref="RequestTooManyException">
    /// The client is making too many requests to the server.
    /// </exception>
    /// <exception cref="ServerFailureException">
    /// An error occurred in the server.
    /// </exception>
    /// <remarks>
    /// This request requires administrator privileges.
    /// To find if the user is an administrator, use the
    /// <see cref="LordeRenClient.IsCurrentUserAdministrator"/>.
    /// </remarks>
    public async Task<Guid?> CreateAccount(
        string username,
        string password)
    {
        var response = await _helper.SendCreateAccountRequest(username, password);
        // 409 counts as a valid outcome and means the account was not created, so it returns null
        // instead of throwing.
        await response.ValidateStatus([200, 409]);
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return null;
        }
        var json = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(json);

        // The uuid may still be null when the body lacks the field, and no further check is made
        // before returning it.
        var uuid = json["uuid"]?.ToObject<Guid>();
        return uuid;
    }

    /// <summary>
    /// Delete a specified LordeRen user's account.
    /// </summary>
    /// <param name="user">The <see cref="LordeRenUser"/> to delete.</param>
    /// <exception cref="ClientFailureException">
    /// An error occurred in the client.
    /// </exception>
    /// <exception cref="IncompatibleServerException">
    /// The server does not support this request.
    /// </exception>
    /// <exception cref="RequestFailureException">
    /// An error occurred while making the request.
    /// </exception>
    /// <exception cref="RequestTimeoutException">
    /// The request timed out.
    /// </exception>
    /// <exception cref="RequestTooLargeException">
    /// The request was too large.
    /// </exception>
    /// <exception cref="RequestTooLongException">
    /// The request took too long to complete.
    /// </exception>
    /// <exception cref="RequestTooManyException">
    /// The client is making too many requests to the server.
    /// </exception>
    /// <exception cref="ServerFailureException">
    /// An error occurred in the server.
    /// </exception>
    public async Task DeleteAccount(LordeRenUser user)
    {
        var response = await _helper.SendDeleteAccountRequest(user);
        // Only 204 counts as success; any other status is passed to ValidateStatus to be mapped to
        // an exception.
        await response.ValidateStatus(204);
    }

    /// <summary>
    /// View a user as an administrator.
    /// </summary>
    /// <param name="user">The <see cref="LordeRenUser"/> to view.</param>
    /// <param name="include_flags">Include the user's flags (see remarks).</param>
    /// <returns>
    /// An <see cref="UncensoredLordeRenUser"/> with the username of the specified
    /// user, found by the specified ID.
    /// </returns>
    /// <exception cref="ClientFailureException">
    /// An error occurred in the client.
    /// </exception>
    /// <exception cref="IncompatibleServerException">
    /// The server does not support this request.
    /// </exception>
    /// <exception cref="RequestFailureException">
    /// An error occurred while making the request.
    /// </exception>
    /// <exception cref="RequestTimeoutException">
    /// The request timed out.
    /// </exception>
    /// <exception cref="RequestTooLargeException">
    /// The request was too large.
    /// </exception>
    /// <exception cref="RequestTooLongException">
    /// The request took too long to complete.
    /// </exception>
    /// <exception cref="RequestTooManyException">
    /// The client is making too many requests to the server.
    /// </exception>
    /// <exception cref="ServerFailureException">
    /// An error occurred in the server.
    /// </exception>
    /// <remarks>
    /// This request requires administrator privileges.
    /// To find if the user is an administrator, use the
    /// <see cref="IsCurrentUserAdministrator"/>.
    /// </remarks>
    public async Task<UncensoredLordeRenUser?> ViewUserAsAdministrator(
        LordeRenUser user,
        bool include_flags = false)
    {
        var response = await _helper.SendAdminViewRequest(user, include_flags);
        // A 404 means the user does not exist and returns null instead of throwing.
        await response.ValidateStatus([200, 404]);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        var body = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(body);

        var uuid = body["uuid"]?.ToObject<Guid>();
        var username = body["username"]?.ToObject<string?>();
        var balance = body["lorderen"]?.ToObject<int>();
        var admin = body["admin"]?.ToObject<bool>();
        // Flags are optional, since they are only requested when include_flags is set, so they are
        // left out of the null check.
        var flags = body["flags"]?.ToObject<string?>();

        // The required fields are checked before the null-forgiving unwraps below.
        ThrowIfAnyFieldIsNull(
            uuid,
            username,
            balance,
            admin);

        return new(
            uuid!.Value,
            username!,
            balance!.Value,
            admin!.Value,
            flags);
    }

    /// <summary>
    /// Set a user's balance.
    /// </summary>
    /// <param name="user">The <see cref="LordeRenUser"/> to set the balance of.</param>
    /// <param name="amount">The amount to set the balance to.</param>
    /// <exception cref="ArgumentException">
    /// <paramref name="amount"/> was less than 0.
    /// </exception>
    /// <exception cref="ClientFailureException">
    /// An error occurred in the client.
    /// </exception>
    /// <exception cref="IncompatibleServerException">
    /// The server does not support this request.
    /// </exception>
    /// <exception cref="RequestFailureException">
    /// An error occurred while making the request.
    /// </exception>
    /// <exception cref="RequestTimeoutException">
    /// The request timed out.
    /// </exception>
    /// <exception cref="RequestTooLargeException">
    /// The request was too large.
    /// </exception>
    /// <exception cref="RequestTooLongException">
    /// The request took too long to complete.
    /// </exception>
    /// <exception cref="RequestTooManyException">
    /// The client is making too many requests to the server.
    /// </exception>
    /// <exception cref="ServerFailureException">
    /// An error occurred in the server.
    /// </exception>
    /// <remarks>
    /// This request requires administrator privileges.
    /// To find if the user is an administrator, use the
    /// <see cref="LordeRenClient.IsCurrentUserAdministrator"/>.
    /// </remarks>
    public async Task SetBalance(LordeRenUser user, int amount)
    {
        // A balance of zero is allowed; only negative amounts are rejected before any request is
        // sent.
        if (amount < 0)
        {
            throw new ArgumentException(
                $"The amount cannot be any less than 0.");
        }

        var response = await _helper.SendSetBalanceRequest(user, amount);
        await response.ValidateStatus(204);
    }

    /// <summary>
    /// Generate a code that can be redeemed by a user for a specified amount.
    /// </summary>
    /// <param name="value">The amount the code is worth.</param>
    /// <param name="expiry">
    /// The expiry of the code in UTC, or
    /// <see langword="null"/> if it never expires.
    /// </param>
    /// <returns>The UUID of the code that has been generated.</returns>
    /// <exception cref="ArgumentException">
    /// The specified value or expiry time was invalid.
    /// </exception>
    /// <exception cref="ClientFailureException">
    /// An error occurred in the client.
    /// </exception>
    /// <exception cref="IncompatibleServerException">
    /// The server does not support this request.
    /// </exception>
    /// <exception cref="RequestFailureException">
    /// An error occurred while making the request.
    /// </exception>
    /// <exception cref="RequestTimeoutException">
    /// The request timed out.
    /// </exception>
    /// <exception cref="RequestTooLargeException">
    /// The request was too large.
    /// </exception>
    /// <exception cref="RequestTooLongException">
    /// The request took too long to complete.
    /// </exception>
    /// <exception cref="RequestTooManyException">
    /// The client is making too many requests to the server.
    /// </exception>
    /// <exception cref="ServerFailureException">
    /// An error occurred in the server.
    /// </exception>
    /// <remarks>
    /// This request requires administrator privileges.
    /// To find if the user is an administrator, use the
    /// <see cref="LordeRenClient.IsCurrentUserAdministrator"/>.
    /// </remarks>
    public async Task<string> GenerateCode(
        int value,
        long? expiry = null,
        string? message = null)
    {
        var response = await _helper.SendGenerateCodeRequest(
            value,
            expiry,
            message);
        // A 400 is accepted here only so the client can turn it into a more specific exception.
        await response.ValidateStatus([200, 400]);
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            // The server does not say which input it rejected, so the cause is inferred from the
            // arguments.
            throw ExceptionForGenerateCodeBadRequest(value, expiry);
        }

        var json = await response.Content.ReadAsJObjectAsync();
        ThrowIfBodyNull(json);

        var code = json["code"]?.ToObject<string>();
        ThrowIfAnyFieldIsNull(code);
        return code!;
    }
    /// <summary>
    /// Value is checked first, so a value of 0 with a past expiry reports the value. Any expiry
    /// present is taken to be in the past, and with none the 400 is treated as unexpected.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private static Exception ExceptionForGenerateCodeBadRequest(
        int value,
        long? expiry)
    {
        if (value < 1)
        {
            return new ArgumentException($"The value must be greater than 0.");
        }
        else if (expiry is not null)
        {
            return new ArgumentException($"The expiry is in the past. [UTC Time]");
        }
        else
        {
            return new ClientFailureException(
                "The server returned a HTTP 400 (Bad Request) "
                + "when the client did not expect it.");
        }
    }

    [ExcludeFromCodeCoverage]
    private static LordeRenCode[] DeserializeCodes(string body)
    {
        try
        {
            // A body of "null" deserialises to null and is returned without being caught here.
            var response = JsonConvert.DeserializeObject<LordeRenCode[]>(body);
            return response!;
        }
        catch (Exception ex)
        {
            // Any parse error is wrapped, so callers see only ClientFailureException.
            throw new ClientFailureException(
                "Failed to deserialize response body.",
                ex);
        }
    }

    /// <summary>
    /// Get a list of all codes and their attributes.
    /// </summary>
    /// <returns>An array of codes.</returns>
    /// <exception cref="ClientFailureException">
    /// An error occurred in the client.
    /// </exception>
    /// <exception cref="IncompatibleServerException">
    /// The server does not support this request.
    /// </exception>
    /// <exception cref="RequestFailureException">
    /// An error occurred while making the request.
    /// </exception>
    /// <exception cref="RequestTimeoutException">
    /// The request timed out.
    /// </exception>
    /// <exception cref="RequestTooLargeException">
    /// The request was too large.
    /// </exception>
    /// <exception cref="RequestTooLongException">
    /// The request took too long to complete.
    /// </exception>
    /// <exception cref="RequestTooManyException">
    /// The client is making too many requests to the server.
    /// </exception>
    /// <exception cref="ServerFailureException">
    /// An error occurred in the server.
    /// </exception>
    /// <remarks>
    /// This request requires administrator privileges.
    /// To find if the user is an administrator, use the
    /// <see cref="LordeRenClient.IsCurrentUserAdministrator"/>.
    /// </remarks>
    public async Task<LordeRenCode[]> GetCodes()
    {
        var response = await _helper.SendViewCodesRequest();
        await response.ValidateStatus(200);
        return DeserializeCodes(await response.Content.ReadAsStringAsync());
    }
}
