/*
 * Builds and sends each request of the LordeRen API and returns the raw HttpResponseMessage, which
 * the caller validates and parses. Each method wraps exceptions from Requester in
 * ConnectionFailedException. Login, PIN-login and PIN-availability requests identify the machine
 * with a DeviceID header. The rest authenticate with the LordeRen-Session header taken from
 * SessionID, so a caller must set it after logging in. SendGetBalanceRequest also needs User set,
 * because it builds its path from that user's Uuid.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using ZalnoRix.Exceptions;
using DeviceId;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalnoRix.InternalUtilities;

[ExcludeFromCodeCoverage]
internal sealed class LordeRenRequestHelper
{
  /// <summary>
  /// Built once per helper from the machine and user name, and sent with every request that has no
  /// session yet.
  /// </summary>
  internal string _device_id { get; }
  /// <summary>
  /// Created from the same settings as this helper, and carries every request below.
  /// </summary>
  internal Requester _requester { get; }

  /// <summary>
  /// Read each time GetSessionIDHeader runs, so a new value applies to the next call without
  /// rebuilding the helper.
  /// </summary>
  internal string? SessionID { get; set; }
  /// <summary>
  /// Only SendGetBalanceRequest reads this here.
  /// </summary>
  internal LordeRenAPI.LordeRenUser? User { get; set; }

  internal LordeRenRequestHelper(ConnectionSettings settings)
  {
    _requester = new(settings);
    // Only components the base DeviceId package reads on every OS, Linux included.
    _device_id = new DeviceIdBuilder().AddMachineName().AddUserName().ToString();
  }

  /// <summary>
  /// A new dictionary per call, so a request cannot change the headers of another.
  /// </summary>
  private Dictionary<string, string> GetDeviceIDHeader()
  {
    return new Dictionary<string, string>() { { "DeviceID", _device_id } };
  }

  private Dictionary<string, string> GetSessionIDHeader()
  {
    // SessionID is forced non-null, so it must be set before any session-authenticated request.
    return new Dictionary<string, string>() { { "LordeRen-Session", SessionID! } };
  }

  /// <summary>
  /// The single place that builds the connection-failure exception each send method throws.
  /// </summary>
  private static ConnectionFailedException ConnectionFailure(Exception e)
  {
    return new ConnectionFailedException("Failed to connect to server.", e);
  }

  /// <summary>
  /// The credentials travel in a JSON body, and the request identifies the device instead of a
  /// session.
  /// </summary>
  internal async Task<HttpResponseMessage> SendLoginRequest(string username, string password)
  {
    var body_dict = new JObject
    {
      { "username", username },
      { "password", password }
    };

#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Post, "apis/LordeRen/Auth/Login", body: JsonConvert.SerializeObject(body_dict), headers: GetDeviceIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// The username is escaped, so characters such as '&amp;' or '#' stay part of it.
  /// </summary>
  internal async Task<HttpResponseMessage> SendCanLoginViaPINRequest(string username)
  {
#pragma warning disable CA1031
    try
    {
      // For example, the username "a&b" becomes ?username=a%26b.
      return await _requester.SendRequestAsync(HttpMethod.Get, "apis/LordeRen/Auth/PIN/CanLogin", query: "?username=" + Uri.EscapeDataString(username), headers: GetDeviceIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// Same body shape as password login, with the PIN under the "PIN" key.
  /// </summary>
  internal async Task<HttpResponseMessage> SendPINLoginRequest(string username, string pin)
  {
    var body_dict = new JObject
    {
      { "username", username },
      { "PIN", pin }
    };

#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Post, "apis/LordeRen/Auth/PIN/Login", body: JsonConvert.SerializeObject(body_dict), headers: GetDeviceIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// The Guid is interpolated in its default hyphenated form.
  /// </summary>
  internal async Task<HttpResponseMessage> SendGetUserByUuid(Guid uuid)
  {
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Get, $"apis/LordeRen/User/{uuid}", headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// The username is escaped, so a '/' in it adds no path segment.
  /// </summary>
  internal async Task<HttpResponseMessage> SendGetUserByUsername(string username)
  {
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Get, "apis/LordeRen/Username/" + Uri.EscapeDataString(username), headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// Ends the session named by SessionID. This method does not clear SessionID itself.
  /// </summary>
  internal async Task<HttpResponseMessage> SendLogoutRequest()
  {
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Post, "apis/LordeRen/Auth/Logout", headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// Sent with the current session header and returns the server's response unchanged.
  /// </summary>
  internal async Task<HttpResponseMessage> SendExtendSessionRequest()
  {
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Post, "apis/LordeRen/Auth/ExtendSession", headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// Shared by the check, delete and set PIN requests, which differ only in method and body. A null
  /// body becomes empty JSON content in Requester.
  /// </summary>
  private async Task<HttpResponseMessage> SendPINRootRequest(HttpMethod method, string? body = null)
  {
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(method, "apis/LordeRen/Auth/PIN", body: body!, headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// The catch here also catches the ConnectionFailedException from SendPINRootRequest, so that
  /// exception ends up as the inner exception of a new one.
  /// </summary>
  internal async Task<HttpResponseMessage> SendCheckForPINRequest()
  {
#pragma warning disable CA1031
    try
    {
      return await SendPINRootRequest(HttpMethod.Get);
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  internal async Task<HttpResponseMessage> SendDeletePINRequest()
  {
#pragma warning disable CA1031
    try
    {
      return await SendPINRootRequest(HttpMethod.Delete);
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  internal async Task<HttpResponseMessage> SendSetPINRequest(string pin)
  {

#pragma warning disable CA1031
    // Serialized before the try, so a serialization error is not reported as a connection failure.
    var body = JsonConvert.SerializeObject(new JObject { { "PIN", pin } });
    try
    {
      return await SendPINRootRequest(HttpMethod.Put, body);
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  internal async Task<HttpResponseMessage> SendGetBalanceRequest()
  {
#pragma warning disable CA1031
    try
    {
      // User must be set, because the path is built from that user's Uuid, as in
      // apis/LordeRen/User/{Uuid}/Balance.
      return await _requester.SendRequestAsync(HttpMethod.Get, $"apis/LordeRen/User/{User!.Uuid}/Balance", headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// The code is escaped, so a '/', '?' or '#' in it stays part of it.
  /// </summary>
  internal async Task<HttpResponseMessage> SendRedeemRequest(string code)
  {
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Post, "apis/LordeRen/Redeem/" + Uri.EscapeDataString(code), headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// The amount is sent as a JSON number, as in {"amount":25}.
  /// </summary>
  internal async Task<HttpResponseMessage> SendPayRequest(LordeRenAPI.LordeRenUser recipient, int amount)
  {
    var body_dict = new JObject { { "amount", amount } };
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Post, $"apis/LordeRen/User/{recipient.Uuid}/Pay", body: JsonConvert.SerializeObject(body_dict), headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// Sent with the current session header and returns the server's response unchanged.
  /// </summary>
  internal async Task<HttpResponseMessage> SendAdminCheckRequest()
  {
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Get, "apis/LordeRen/Admin", headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// Same body as login, but authenticated by the current session rather than by the device.
  /// </summary>
  internal async Task<HttpResponseMessage> SendCreateAccountRequest(string username, string password)
  {
    var body_dict = new JObject
    {
      { "username", username },
      { "password", password },
    };

#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Post, "apis/LordeRen/Admin/CreateAccount", body: JsonConvert.SerializeObject(body_dict), headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// Targets the given user's Uuid, not the logged-in User.
  /// </summary>
  internal async Task<HttpResponseMessage> SendDeleteAccountRequest(LordeRenAPI.LordeRenUser user)
  {
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Delete, $"apis/LordeRen/User/{user.Uuid}", headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// A bool interpolates as "True" or "False", so the query is ?includeFlags=True or
  /// ?includeFlags=False.
  /// </summary>
  internal async Task<HttpResponseMessage> SendAdminViewRequest(LordeRenAPI.LordeRenUser user, bool include_flags)
  {
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Get, $"apis/LordeRen/User/{user.Uuid}/AdminView", query: $"?includeFlags={include_flags}", headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// The balance is sent in the PUT body, as in {"balance":100}.
  /// </summary>
  internal async Task<HttpResponseMessage> SendSetBalanceRequest(LordeRenAPI.LordeRenUser user, int new_balance)
  {
    var body_dict = new JObject { { "balance", new_balance } };

#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Put, $"apis/LordeRen/User/{user.Uuid}/Balance", body: JsonConvert.SerializeObject(body_dict), headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// Optional fields are added only when given, so a null expiry or message is left out of the JSON
  /// rather than sent as null. For example, value 50 alone sends {"value":50}.
  /// </summary>
  internal async Task<HttpResponseMessage> SendGenerateCodeRequest(int value, long? expiry, string? message)
  {
    var body_dict = new JObject { { "value", value } };
    if (expiry is not null)
    {
      body_dict["expiry"] = expiry.Value;
    }
    if (message is not null)
    {
      body_dict["message"] = message;
    }

    var body = JsonConvert.SerializeObject(body_dict);
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Post, "apis/LordeRen/Admin/GenerateCode", body: body, headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }

  /// <summary>
  /// Sent with the current session header and returns the server's response unchanged.
  /// </summary>
  internal async Task<HttpResponseMessage> SendViewCodesRequest()
  {
#pragma warning disable CA1031
    try
    {
      return await _requester.SendRequestAsync(HttpMethod.Get, "apis/LordeRen/Admin/Codes", headers: GetSessionIDHeader());
    }
    catch (Exception e)
    {
      throw ConnectionFailure(e);
    }
#pragma warning restore CA1031
  }
}
