/*
 * Runs the built client as a separate process against the test server, typing logins and shell
 * commands as piped input and checking the console text it prints. Each test gets its own client
 * copy, so files the client writes stay apart. Tests that change server data (sessions, balances,
 * codes, PINs, accounts) start their own server with StartFresh, while read-only tests share the
 * collection's server. Session joins the lines with newlines, so each line answers the next prompt
 * in order, whether that is a login field, a command or a confirmation. The line-editing test
 * instead runs the client in a pseudo-terminal and answers its cursor queries.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace LordeRen.Tests;

/// <summary>
/// The shell's commands, typed into the built client as a user would, one client run per test.
/// </summary>
[Collection("server")]
public class ShellCommandTests(ServerFixture fixture) : IDisposable
{
    /// <summary>
    /// Two input lines, for the username prompt and then the password prompt.
    /// </summary>
    private const string Bob = "bob\nbob-pass";
    /// <summary>
    /// These must match the ids the server's seed data gives alice and bob, because the user and
    /// pay tests print or send them.
    /// </summary>
    private const string AliceUuid = "0b8f6c1e-3f1a-4c52-9a53-6d0f2b7a1c01";
    private const string BobUuid = "5d2e9a40-7b6c-4e1f-8c3d-2a9b0e4f6d02";

    /// <summary>
    /// A new copy for each test, since xUnit creates a class instance per test; Dispose deletes its
    /// folder.
    /// </summary>
    private readonly ClientProcess _client = new();

    public void Dispose() => _client.Dispose();

    /// <summary>Logs in with the login lines, then types the commands; the run ends with the input.</summary>
    private async Task<string> Session(string url, string login, params string[] lines)
    {
        (int exit_code, string output) = await _client.RunLocal($"{login}\n{string.Join('\n', lines)}\n", url);
        // The client exits with 0 when its input runs out, so any other code means it stopped
        // early.
        Assert.Equal(0, exit_code);
        // The output is normalized so the expected "\n" texts also match on Windows.
        return output.ReplaceLineEndings("\n");
    }

    /// <summary>
    /// Split gives one more piece than there are matches. For example, "a--b--" split on "--" gives
    /// "a", "b" and "", which is 3 pieces, so the count is 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    private static string[] LoggedIn(StandInServer server)
    {
        // The server changes its sessions under this lock, so they are read under it too. Every
        // session's user is expected to exist.
        lock (server.State.Lock)
            return [.. server.State.Sessions.Values.Select(s => server.State.FindUser(s.User)!.Username)];
    }

    [Fact]
    public async Task Help_ListsTheCommands_OrShowsTheSyntaxOfOne_AndClearClears()
    {
        // The clear and cls commands each emit the clear-screen sequence once.
        string output = await Session(fixture.BaseUrl, Bob, "help", "help claim", "help nope", "clear", "cls");

        Assert.Contains("LordeRen Help (v1.3.1)", output);
        Assert.Contains("\nbalance (aka 'bal') - Gets the LordeRen balance of the current user.\n", output);
        Assert.Contains("\nUsage: claim [options] <code>\n", output);
        Assert.Contains("Command 'nope' does not exist!", output);
        // Asked for, so even with --no-clear.
        Assert.Equal(2, Count(output, "\e[H\e[2J\e[3J"));
    }

    [Fact]
    public async Task Logout_LogsInAgain_AndExitLogsOutAndQuits()
    {
        // A fresh server, because the test asserts that no sessions remain and the shared server
        // keeps sessions from other tests.
        await using StandInServer server = await fixture.StartFresh();

        // After "logout" the next two lines log in as alice. "exit" quits the client, so the final
        // "bal" is never run.
        string output = await Session(server.BaseUrl, Bob, "logout", "alice", "alice-pass", "user bob", "exit", "bal");

        Assert.Contains("[bob]$ logout\nUsername: alice", output);
        Assert.Contains("[alice]$ user bob\nSuccessfully found user!", output);
        Assert.DoesNotContain("Your current balance", output);
        // Exit also ended alice's session on the server, not just the client.
        Assert.Empty(LoggedIn(server));
    }

    [Fact]
    public async Task Version_ShowsTheBuild_AndRefusesUpdatesInLocalMode()
    {
        // Local mode turns down the update request with an error instead of contacting an update
        // source.
        string output = await Session(fixture.BaseUrl, Bob, "version", "version --update");

        Assert.Contains("LordeRen v1.3.1\nUsing .NET Runtime", output);
        Assert.Contains("Runtime Preference:    CURRENT_BUILD\nRelease/Update Branch: STABLE", output);
        Assert.Contains("[bob]$ version --update\nERROR: Updates are disabled!\nYou appear to be running in a development", output);
    }

    [Fact]
    public async Task Changelog_ShowsTheEntries_TheFiltersChoose()
    {
        // Four entries, each a "[version]" header, a run of 40 '=' and one notes line, so every
        // entry can be found by its "Notes <version>" text.
        _client.Write("changelog.txt", string.Concat(
            new[] { "1.0.0", "1.2.0", "1.3.0", "1.3.1" }.Select(v => $"[{v}]{new string('=', 40)}\nNotes {v}\n")));
        // Updated from 1.2.0, so --new shows the later entries.
        _client.Write("config/app_state.json", """{ "LastLoginVersion": "1.2.0", "CurrentVersion": "1.2.0" }""");

        // Expected replies in order: --new lists the entries after 1.2.0 (1.3.0 and 1.3.1); a
        // plain version gives that entry only; --from/--to includes both ends and -r reverses
        // them; --after/--before leaves out both ends, leaving 1.2.0; and nothing lies after
        // 1.3.1.
        string output = await Session(fixture.BaseUrl, Bob, "changelog --new", "changelog 1.2.0",
            "changelog --from=1.2.0 --to=1.3.0 -r", "changelog --after=1.0.0 --before=1.3.0", "changelog --after=1.3.1");

        // Splitting on the prompt leaves the login text first and the empty prompt after the last
        // command at the end, so [1..^1] holds one reply per command.
        string[] replies = output.Split("[bob]$ ")[1..^1];
        Assert.Equal(
            ["1.3.0 1.3.1", "1.2.0", "1.3.0 1.2.0", "1.2.0", ""],
            replies.Select(r => string.Join(' ', Regex.Matches(r, @"Notes (\S+)").Select(m => m.Groups[1].Value))));
        // The --new reply lists two entries but holds exactly one run of 40 '='.
        Assert.Equal(1, Count(replies[0], new string('=', 40)));
        Assert.Contains("Could not find any changelogs that meet the search criteria.", replies[4]);
    }

    [Fact]
    public async Task Claim_AddsTheCodeOnce_AndRefusesAnExpiredOne()
    {
        await using StandInServer server = await fixture.StartFresh();

        // The second WELCOME10 claim and the LAUNCH2023 claim both fail with the same message,
        // hence the count of 2.
        string output = await Session(server.BaseUrl, Bob, "claim WELCOME10", "claim WELCOME10", "claim LAUNCH2023");

        // Bob's seeded balance is 50, so the 10 claimed gives 60.
        Assert.Contains("Successfully claimed 10 $agc!\nYour balance has been updated: [50 -> 60]", output);
        Assert.Contains("The following message was attached to the code:\nWelcome to LordeRen!", output);
        Assert.Equal(2, Count(output, "The given code was not found, expired, or has already been claimed."));
    }

    [Fact]
    public async Task PayAndBalance_MoveFundsOnlyWhenConfirmedAndAffordable()
    {
        await using StandInServer server = await fixture.StartFresh();

        // Trace from 50: "n" cancels, 20 to alice leaves 30, and 5 by UUID leaves 25. 500 is
        // refused as unaffordable. "pay bob 1" and "pay alice 0" are refused before any
        // confirmation, so no "y" line follows them, or it would be read as the next command. bal
        // then shows 25.
        string output = await Session(server.BaseUrl, Bob, "balance", "pay alice 20", "n", "pay alice 20", "y",
            $"pay --uuid {AliceUuid} 5", "y", "pay alice 500", "y", "pay bob 1", "pay alice 0", "bal");

        Assert.Contains("Your current balance is: 50 $agc", output);
        Assert.Contains("Confirm payment? [Y/N] n\nPayment cancelled.", output);
        Assert.Contains("Payment successful, your balance has been updated: [50 -> 30]", output);
        Assert.Contains("You are about to pay 5 $agc to alice. Confirm payment? [Y/N] y\n"
            + "Payment successful, your balance has been updated: [30 -> 25]", output);
        Assert.Contains("You do not have enough LordeRen to afford this transaction.", output);
        Assert.Contains("You cannot pay yourself!", output);
        Assert.Contains("You must pay at least 1 LordeRen.", output);
        Assert.Contains("[bob]$ bal\nYour current balance is: 25 $agc", output);
    }

    [Fact]
    public async Task User_FindsByNameOrUuid()
    {
        // The lookups only read data, so the shared server is enough.
        string output = await Session(fixture.BaseUrl, Bob, "user alice", $"user --uuid {BobUuid}", "user carol");

        Assert.Contains($"Successfully found user!\nUUID     : {AliceUuid}\nUsername : alice", output);
        Assert.Contains($"UUID     : {BobUuid}\nUsername : bob", output);
        Assert.Contains("[bob]$ user carol\nThe given user does not exist!", output);
    }

    [Fact]
    public async Task Pin_SetChecksAndRemoves_AndTheNewPinLogsIn()
    {
        await using StandInServer server = await fixture.StartFresh();

        // Input trace: the first pair of PINs differs, 12 is too short, and 5678 is accepted.
        // Logging in again as bob answers the PIN prompt with 5678. The lone "\e" (Escape) cancels
        // the next pin set. Removing the PIN twice makes the second attempt find none.
        string output = await Session(server.BaseUrl, Bob, "pin check", "pin set", "1111", "2222", "12", "12",
            "5678", "5678", "pin check", "logout", "bob", "5678", "pin set", "\e", "pin remove", "pin remove");

        Assert.Contains("Your account does not currently have a PIN set.", output);
        Assert.Contains("The given inputs did not match!", output);
        Assert.Contains("Invalid PIN! (PIN must be between 4 and 8 digits long.)", output);
        Assert.Contains("Your PIN was successfully updated!\n[bob]$ pin check\nYour account has a PIN set.", output);
        // The PIN prompt masks each typed digit, so the four digits of 5678 show as four stars.
        Assert.Contains("PIN (leave empty to use your password): ****\n", output);
        Assert.Contains("PIN change cancelled.", output);
        Assert.Contains("Successfully removed PIN!\n[bob]$ pin remove\nYour account does not have a PIN set!", output);
    }

    [Fact]
    public async Task Admin_IsRefusedToAUser_AndTheAdminShellExitsBackOrQuits()
    {
        await using StandInServer server = await fixture.StartFresh();

        // Alice is refused, so the test logs out and logs in as admin. The first "exit" returns to
        // the user prompt "[admin]$", and "exit --quit" ends the client, so "bal" never runs.
        string output = await Session(server.BaseUrl, "alice\nalice-pass", "admin", "logout", "admin", "admin-pass",
            "admin", "help", "exit", "admin", "exit --quit", "bal");

        Assert.Contains("[alice]$ admin\nPermission denied! You are not an administrator.", output);
        Assert.Contains("[admin]$ admin\nYou have now entered the admin shell.", output);
        Assert.Contains("\nuser - Allows administrators to manage user accounts.\n", output);
        // The admin shell's help lists admin commands only, so the user command pay is absent.
        Assert.DoesNotContain("pay - ", output);
        Assert.Contains("[Admin]$ exit\n[admin]$ admin\n", output);
        Assert.Contains("[Admin]$ exit --quit\n", output);
        Assert.DoesNotContain("Your current balance", output);
        Assert.Empty(LoggedIn(server));
    }

    [Fact]
    public async Task AdminUser_ShowsCreatesDeletesAndSetsBalances()
    {
        await using StandInServer server = await fixture.StartFresh();

        // The third login line enters the admin shell at once. Carol's balance trace: 0, set to
        // 100, +25 is 125, and -30 is 95. A negative add and a negative set are both refused. "n"
        // cancels the first delete, "y" confirms the second, and the final lookup finds no carol.
        string output = await Session(server.BaseUrl, "admin\nadmin-pass\nadmin", "user info alice --flags",
            "user info bob -f", "user create carol", "p1", "p2", "carol-pass", "carol-pass", "user create carol", "x", "x",
            "user balance get carol", "user balance set carol 100", "user balance add carol 25",
            "user balance subtract carol 30", "user balance add carol -5", "user balance set carol -5",
            "user delete carol", "n", "user delete carol", "y", "user info carol");

        // Alice is seeded with 100 and the beta-tester flag, while bob has no flags.
        Assert.Contains($"Username     : alice\nUUID         : {AliceUuid}\nBalance      : 100 $agc\n"
            + "Account Type : Standard User\nAccount Flags:\nbeta-tester", output);
        Assert.Contains("Account Type : Standard User\nThere are no flags on this account.", output);
        Assert.Contains("Passwords did not match!", output);
        Assert.Contains("Successfully created account!\nUsername     : carol\n", output);
        Assert.Contains("User 'carol' already exists!", output);
        Assert.Contains("carol's balance is: 0 $agc", output);
        Assert.Contains("carol's balance was successfully set to: 100 $agc", output);
        Assert.Contains("carol's balance has been updated: [100 -> 125]", output);
        Assert.Contains("carol's balance has been updated: [125 -> 95]", output);
        Assert.Contains("Amount cannot be negative.", output);
        Assert.Contains("The amount cannot be any less than 0.", output);
        // The prompt right after the refusal shows that "n" ends the delete without a message.
        Assert.Contains("delete 'carol'? [Y/N] n\n[Admin]$ ", output);
        Assert.Contains("Successfully deleted account: 'carol' [", output);
        Assert.Contains("[Admin]$ user info carol\nThe given user does not exist!", output);
    }

    /// <summary>
    /// The line editor reads keys from a real console only, so here the client runs in a terminal
    /// (util-linux script's pseudo-terminal) whose cursor position queries are answered as a
    /// terminal would. A line's first key is sent alone and seen echoed before the rest, so the
    /// editor has had its cursor answer before any escape sequence follows.
    /// </summary>
    [Fact]
    public async Task LineEditing_MovesEditsRecallsCompletesAndClears()
    {
        // The test depends on util-linux script and /dev/null, so on other systems it returns at
        // once and passes.
        if (!OperatingSystem.IsLinux())
            return;
        // The relative ./LordeRen works because the process starts in the client copy's folder.
        string client = string.Join(' ', ["./LordeRen", .. ClientProcess.LocalArguments(fixture.BaseUrl)]);
        // script runs the command in a pseudo-terminal: -q is quiet, -e returns the child's exit
        // code, -f flushes output at once and -c gives the command. stty sets a 100x50 screen
        // before exec replaces the shell with the client.
        var start = new ProcessStartInfo("script", ["-qefc", $"stty cols 100 rows 50; exec {client}", "/dev/null"])
        {
            WorkingDirectory = _client.Dir, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        // The client sees an xterm, so the expected key and screen sequences are xterm's.
        start.Environment["TERM"] = "xterm";
        using Process process = Process.Start(start)!;
        // Every key sent must reach the terminal right away, or the echo that Line waits for never
        // comes.
        process.StandardInput.AutoFlush = true;
        // Holds all terminal output, and also serves as the lock that keeps the reader's answers
        // and the test's keys from interleaving mid-sequence.
        StringBuilder screen = new();
        void Send(string keys) { lock (screen) process.StandardInput.Write(keys); }
        string Screen() { lock (screen) return screen.ToString(); }
        // Appends output as it arrives and answers each new cursor-position query "\e[6n" with a
        // report of row 1, column 1. answered counts the replies already sent, so each query is
        // answered once.
        Task reader = Task.Run(async () =>
        {
            char[] buffer = new char[4096];
            for (int read, answered = 0; (read = await process.StandardOutput.ReadAsync(buffer)) > 0;)
            {
                lock (screen)
                    screen.Append(buffer, 0, read);
                // The whole screen is counted again each time, so a query split across two reads
                // is answered once it is complete.
                for (int asked = Count(Screen(), "\e[6n"); answered < asked; answered++)
                    Send("\e[1;1R");
            }
        });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Polls every 20 ms. When the 60-second timeout expires, Task.Delay throws and the test
        // fails instead of hanging.
        async Task Until(Func<string, bool> seen) { while (!seen(Screen())) await Task.Delay(20, timeout.Token); }
        async Task Line(int prompt, string keys)
        {
            // Prompt counts are cumulative: the line for command n waits for the n-th "[bob]$ ".
            await Until(text => Count(text, "[bob]$ ") >= prompt);
            Send(keys[..1]);
            // Waits until the first key is echoed after the latest prompt. By then the editor has
            // answered its cursor query, and the escape sequences in the rest cannot be confused
            // with a cursor report.
            await Until(text => text[(text.LastIndexOf("[bob]$ ") + 7)..].Contains(keys[0]));
            Send(keys[1..]);
        }
        const string left = "\e[D", right = "\e[C", up = "\e[A", down = "\e[B", backspace = "\x7f";

        try
        {
            await Until(text => text.Contains("Username: "));
            Send("bob\r");
            await Until(text => text.Contains("Password: "));
            Send("bob-pass\r");
            // Trace: the cursor moves from the end to between x and the second b. Backspace
            // deletes x, typing o gives "user bob|z", moving right twice reaches the end, and
            // backspace deletes z, leaving "user bob".
            await Line(1, $"user bxbz{left}{left}{backspace}o{right}{right}{backspace}\r");
            // Ctrl+Left from the line end stops before a one-letter last word.
            await Line(2, "user l\e[1;5Da\e[1;5Cice\r");
            // Up to the last line, up to the one before it, and down again.
            await Line(3, $"z{up}{up}{down}\r");
            // Tab completes "ver" to "version", which the Release/Update Branch line later
            // confirms.
            await Line(4, "ver\t\r");
            // Ctrl+L draws the prompt again, with the line typed so far.
            await Line(5, "bal\x0c\r");
            await Line(7, "exit\r");
            await process.WaitForExitAsync(timeout.Token);
        }
        finally
        {
            // Killing the process tree on failure closes its output, which lets the reader task
            // end.
            if (!process.HasExited)
                process.Kill(true);
        }
        await reader;

        string output = Screen();
        Assert.Equal(0, process.ExitCode);
        // Only the first line edit looks up bob, while the Ctrl+Left edit and the recalled line
        // both look up alice.
        Assert.Equal(1, Count(output, "Username : bob"));
        Assert.Equal(2, Count(output, "Username : alice"));
        Assert.Contains("Release/Update Branch: STABLE", output);
        // Ctrl+L clears the screen and scrollback and then draws the prompt again at once.
        Assert.Contains("\e[2J\e[3J[bob]$ ", output);
        Assert.Contains("Your current balance is: ", output);
    }
}
