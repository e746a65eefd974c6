// Stand-in for the ZalnoRix server, for local runs and tests: the LordeRen auth, user, balance and admin routes.
using System.Text.RegularExpressions;

namespace ZalnoRixServer;

internal static partial class LordeRenRoutes
{
    private sealed record Credentials(string? Username, string? Password, string? Pin);
    private sealed record AmountBody(int Amount);
    private sealed record BalanceBody(int? Balance);
    private sealed record CodeBody(int Value, long? Expiry, string? Message);

    [GeneratedRegex(@"^\d{4,8}$")]
    private static partial Regex PinShape();

    public static void MapLordeRenRoutes(this WebApplication app)
    {
        var state = app.Services.GetRequiredService<ServerState>();
        var api = app.MapGroup("/apis/LordeRen");

        // Runs the action under the lock for the user of a live session, or answers 401.
        IResult Authed(HttpRequest request, Func<User, IResult> action, bool admin = false)
        {
            lock (state.Lock)
            {
                var user = state.SessionUser(request.Headers["LordeRen-Session"].FirstOrDefault());
                if (user is null) return Reply.Error(401, "Invalid Session", "The session is missing, ended or expired.");
                if (admin && !user.Admin) return Reply.Error(401, "Not Authorized", "This route needs an administrator.");
                return action(user);
            }
        }

        IResult LoginReply(User user)
        {
            var (id, session) = state.NewSession(user);
            return Results.Json(new { sessionID = id, expiry = session.Expiry, user = UserJson(user) });
        }

        string Device(HttpRequest request) => request.Headers["DeviceID"].ToString();

        api.MapPost("/Auth/Login", async (HttpRequest request) =>
        {
            var body = await Reply.Body<Credentials>(request);
            lock (state.Lock)
            {
                var user = state.FindUser(body?.Username);
                if (user is null || user.Password != body!.Password)
                    return Reply.Error(401, "Invalid Credentials", "Wrong username or password.");
                if (Device(request).Length > 0) user.Devices.Add(Device(request));
                return LoginReply(user);
            }
        });

        api.MapGet("/Auth/PIN/CanLogin", (HttpRequest request, string? username) =>
        {
            lock (state.Lock)
            {
                var user = state.FindUser(username);
                return Results.Json(new { canLogin = user?.Pin is not null && user.Devices.Contains(Device(request)) });
            }
        });

        api.MapPost("/Auth/PIN/Login", async (HttpRequest request) =>
        {
            var body = await Reply.Body<Credentials>(request);
            lock (state.Lock)
            {
                var user = state.FindUser(body?.Username);
                if (user?.Pin is null || !user.Devices.Contains(Device(request)) || user.Pin != body!.Pin)
                    return Reply.Error(401, "Invalid PIN", "Wrong PIN, or PIN login is not allowed from this device.");
                return LoginReply(user);
            }
        });

        api.MapPost("/Auth/Logout", (HttpRequest request) => Authed(request, _ =>
        {
            state.Sessions.Remove(request.Headers["LordeRen-Session"].ToString());
            return Results.NoContent();
        }));

        api.MapPost("/Auth/ExtendSession", (HttpRequest request) => Authed(request, _ =>
        {
            var session = state.Sessions[request.Headers["LordeRen-Session"].ToString()];
            session.Expiry = ServerState.Now + ServerState.SessionSeconds;
            return Results.Json(new { expiry = session.Expiry });
        }));

        api.MapGet("/Auth/PIN", (HttpRequest request) => Authed(request, user => Results.Json(new { hasPIN = user.Pin is not null })));

        api.MapPut("/Auth/PIN", async (HttpRequest request) =>
        {
            var body = await Reply.Body<Credentials>(request);
            return Authed(request, user =>
            {
                if (body?.Pin is null || !PinShape().IsMatch(body.Pin))
                    return Reply.Error(400, "Invalid PIN", "A PIN is 4 to 8 digits.");
                user.Pin = body.Pin;
                return Results.NoContent();
            });
        });

        api.MapDelete("/Auth/PIN", (HttpRequest request) => Authed(request, user =>
        {
            user.Pin = null;
            return Results.NoContent();
        }));

        api.MapGet("/User/{uuid:guid}", (HttpRequest request, Guid uuid) => Authed(request, _ =>
            state.FindUser(uuid) is { } found ? Results.Json(UserJson(found)) : UserNotFound()));

        api.MapGet("/Username/{name}", (HttpRequest request, string name) => Authed(request, _ =>
            state.FindUser(name) is { } found ? Results.Json(UserJson(found)) : UserNotFound()));

        api.MapGet("/User/{uuid:guid}/Balance", (HttpRequest request, Guid uuid) => Authed(request, user =>
        {
            if (user.Uuid != uuid && !user.Admin) return Reply.Error(401, "Not Authorized", "Only an administrator may read another user's balance.");
            return state.FindUser(uuid) is { } found ? Results.Json(new { balance = found.Balance }) : UserNotFound();
        }));

        api.MapPost("/User/{uuid:guid}/Pay", async (HttpRequest request, Guid uuid) =>
        {
            var body = await Reply.Body<AmountBody>(request);
            return Authed(request, payer =>
            {
                var recipient = state.FindUser(uuid);
                if (recipient is null) return UserNotFound();
                if (body is null || body.Amount < 1) return Reply.Error(400, "Invalid Amount", "The amount must be at least 1.");
                if (recipient == payer) return Reply.Error(400, "Invalid Recipient", "A user cannot pay themselves.");
                if (payer.Balance < body.Amount) return Reply.Error(402, "Insufficient Funds", $"The balance is {payer.Balance}.");
                payer.Balance -= body.Amount;
                recipient.Balance += body.Amount;
                return Results.Json(new { balance = payer.Balance });
            });
        });

        api.MapPost("/Redeem/{code}", (HttpRequest request, string code) => Authed(request, user =>
        {
            var found = state.Codes.FirstOrDefault(c => string.Equals(c.Text, code, StringComparison.OrdinalIgnoreCase));
            if (found is null) return Reply.Error(404, "Code Not Found", $"'{code}' is not a known code.");
            if (found.ClaimedBy is not null) return Reply.Error(409, "Code Already Claimed", $"'{code}' has already been redeemed.");
            if (found.Expiry <= ServerState.Now) return Reply.Error(410, "Code Expired", $"'{code}' expired at {found.Expiry}.");
            found.ClaimedBy = user.Uuid;
            var old_balance = user.Balance;
            user.Balance += found.Value;
            return Results.Json(new { oldBalance = old_balance, newBalance = user.Balance, amountRedeemed = found.Value, message = found.Message });
        }));

        api.MapGet("/Admin", (HttpRequest request) => Authed(request, _ => Results.NoContent(), admin: true));

        api.MapPost("/Admin/CreateAccount", async (HttpRequest request) =>
        {
            var body = await Reply.Body<Credentials>(request);
            return Authed(request, _ =>
            {
                if (string.IsNullOrWhiteSpace(body?.Username) || string.IsNullOrEmpty(body.Password))
                    return Reply.Error(400, "Invalid Account", "A username and a password are needed.");
                if (state.FindUser(body.Username) is not null)
                    return Reply.Error(409, "Username Taken", $"'{body.Username}' is already taken.");
                var user = new User { Username = body.Username, Password = body.Password };
                state.Users.Add(user);
                return Results.Json(new { uuid = user.Uuid });
            }, admin: true);
        });

        api.MapDelete("/User/{uuid:guid}", (HttpRequest request, Guid uuid) => Authed(request, _ =>
        {
            var user = state.FindUser(uuid);
            if (user is null) return UserNotFound();
            state.Users.Remove(user);
            foreach (var id in state.Sessions.Where(s => s.Value.User == uuid).Select(s => s.Key).ToList())
                state.Sessions.Remove(id);
            return Results.NoContent();
        }, admin: true));

        api.MapGet("/User/{uuid:guid}/AdminView", (HttpRequest request, Guid uuid, string? includeFlags) => Authed(request, _ =>
        {
            var user = state.FindUser(uuid);
            if (user is null) return UserNotFound();
            return bool.TryParse(includeFlags, out var flags) && flags
                ? Results.Json(new { uuid = user.Uuid, username = user.Username, lorderen = user.Balance, admin = user.Admin, flags = user.Flags })
                : Results.Json(new { uuid = user.Uuid, username = user.Username, lorderen = user.Balance, admin = user.Admin });
        }, admin: true));

        api.MapPut("/User/{uuid:guid}/Balance", async (HttpRequest request, Guid uuid) =>
        {
            var body = await Reply.Body<BalanceBody>(request);
            return Authed(request, _ =>
            {
                var user = state.FindUser(uuid);
                if (user is null) return UserNotFound();
                if (body?.Balance is not { } balance || balance < 0) return Reply.Error(400, "Invalid Balance", "The balance must be 0 or more.");
                user.Balance = balance;
                return Results.NoContent();
            }, admin: true);
        });

        api.MapPost("/Admin/GenerateCode", async (HttpRequest request) =>
        {
            var body = await Reply.Body<CodeBody>(request);
            return Authed(request, _ =>
            {
                if (body is null || body.Value < 1) return Reply.Error(400, "Invalid Value", "The value must be at least 1.");
                if (body.Expiry <= ServerState.Now) return Reply.Error(400, "Invalid Expiry", "The expiry is in the past.");
                var code = new Code { Text = state.NewCodeText(), Value = body.Value, Expiry = body.Expiry, Message = body.Message ?? "" };
                state.Codes.Add(code);
                return Results.Json(new { code = code.Text });
            }, admin: true);
        });

        api.MapGet("/Admin/Codes", (HttpRequest request) => Authed(request, _ =>
            Results.Json(state.Codes.Select(c => new { code = c.Text, amount = c.Value, message = c.Message, expiry = c.Expiry })), admin: true));
    }

    private static object UserJson(User user) => new { uuid = user.Uuid, username = user.Username };

    private static IResult UserNotFound() => Reply.Error(404, "User Not Found", "No user has that id or name.");
}
