/*
 * Exercises the client's command system in-process: the argument parser on its own, the registered
 * user- and admin-shell commands through Commands.InvokeCommand, command lookup per shell, and tab
 * completion. Run swaps Console.Out for a StringWriter while a command runs and restores it
 * afterwards, so the console collection keeps these tests from running beside any others. Each
 * test instance first initializes the command registry. It then parses text against a standalone
 * ArgumentCollection, or invokes a command whose arguments either fail or ask for help, so the
 * command stops before making any request.
 */
using LordeRen.CommandSystem;
using LordeRen.Utilities;
using LorroRo.Versioning;
using Xunit;

namespace LordeRen.Tests;

/// <summary>
/// Commands write to the console, which these tests take over, so nothing else runs beside them.
/// </summary>
[CollectionDefinition("console", DisableParallelization = true)]
public sealed class ConsoleCollection { }

/// <summary>
/// The argument rules the shell commands rest on, through the registered commands where they can
/// run without a server (help and syntax errors stop before any request).
/// </summary>
[Collection("console")]
public class CommandSystemTests
{
    /// <summary>
    /// A parser independent of any command: the help flag, a bool flag with the one-letter alias
    /// 'l', and two valued arguments whose values come after '=' and are converted to string and
    /// PreviewVersion.
    /// </summary>
    private static readonly ArgumentCollection _arguments = new(
        HelpGenerator.HelpFlag,
        new CommandFlag("local", "Local.", 'l'),
        new ValuelessParameterizedCommandArgument<StringArgument>("local-url", "URL."),
        new ValuelessParameterizedCommandArgument<PreviewVersionArgument>("from", "Version.")
    );

    /// <summary>
    /// xUnit builds a new instance for every test, so the registry is initialized before each one;
    /// Wait blocks the constructor until that finishes.
    /// </summary>
    public CommandSystemTests() => Commands.Initialize().Wait();

    private static async Task<string> Run(string name, ShellType shell, string args)
    {
        // The writer stays in place for the whole command, so help text printed through Console is
        // what Run returns.
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            // The output is disposed inside the try, so it finishes while the StringWriter is
            // still installed.
            await using var output = new CommandOutput();
            await Commands.InvokeCommand(name, shell, args, output);
        }
        finally
        {
            // The console is restored even when the command throws, as the syntax-error tests
            // expect it to.
            Console.SetOut(previous);
        }
        return writer.ToString();
    }

    /// <summary>
    /// A flag counts only when a token is its full name or alias. "--local-url=..." starts with
    /// "local" but is not a match, and "-lx" is not read as 'l' plus another letter. Unregistered
    /// tokens such as "--no-clear" are ignored.
    /// </summary>
    [Theory]
    [InlineData("--local", true)]
    [InlineData("-l", true)]
    [InlineData("--no-clear -l", true)]
    [InlineData("--local-url=http://127.0.0.1:8080", false)]
    [InlineData("-lx", false)]
    [InlineData("", false)]
    public void Flags_match_their_whole_name_or_alias(string args, bool expected)
    {
        Assert.Equal(expected, _arguments.GetValue<bool>("local", args));
    }

    /// <summary>
    /// A quoted value keeps its space once the quotes are removed. A missing argument gives null
    /// rather than throwing.
    /// </summary>
    [Theory]
    [InlineData("--local --local-url=http://127.0.0.1:8080", "http://127.0.0.1:8080")]
    [InlineData("--local-url=\"http://a b\" --local", "http://a b")]
    [InlineData("--local", null)]
    public void Named_values_follow_the_equals_sign(string args, string? expected)
    {
        Assert.Equal(expected, _arguments.GetValue<string>("local-url", args));
    }

    /// <summary>
    /// An array element is one token even when it contains spaces, as happens with process
    /// arguments. A value that cannot be converted, such as "abc" as a version, is raised as
    /// InvalidSyntaxException.
    /// </summary>
    [Fact]
    public void Command_line_values_with_spaces_stay_one_value()
    {
        Assert.Equal("http://a b", _arguments.GetValue<string>("local-url", ["--local", "--local-url=http://a b"]));
        Assert.Equal(PreviewVersion.Parse("1.2.0"), _arguments.GetValue<PreviewVersion>("from", ["--from=1.2.0"]));
        Assert.Throws<InvalidSyntaxException>(() => _arguments.GetValue<PreviewVersion>("from", ["--from=abc"]));
    }

    /// <summary>
    /// Each case fails before any server call. For example, "bob five" fills &lt;username&gt; and
    /// then cannot read "five" as &lt;amount&gt;. Admin sub-commands such as "balance add" check
    /// their own arguments in the same way.
    /// </summary>
    [Theory]
    [InlineData("pay", ShellType.USER_SHELL, "", "Missing required argument: <username>!")]
    [InlineData("pay", ShellType.USER_SHELL, "bob", "Missing required argument: <amount>!")]
    [InlineData("pay", ShellType.USER_SHELL, "bob five", "Invalid value for: <amount>!")]
    [InlineData("user", ShellType.USER_SHELL, "--uuid bob", "Invalid UUID!")]
    [InlineData("pin", ShellType.USER_SHELL, "", "Missing required argument: <action>!")]
    [InlineData("pin", ShellType.USER_SHELL, "frob", "Invalid value for: <action>!")]
    [InlineData("user", ShellType.ADMIN_SHELL, "info --uuid bob", "Invalid UUID!")]
    [InlineData("user", ShellType.ADMIN_SHELL, "balance add --uuid bob 5", "Invalid UUID!")]
    [InlineData("user", ShellType.ADMIN_SHELL, "balance add bob", "Missing required argument: <amount>!")]
    public async Task Bad_input_is_a_syntax_error_naming_the_argument(string name, ShellType shell, string args, string message)
    {
        var exception = await Assert.ThrowsAsync<InvalidSyntaxException>(() => Run(name, shell, args));
        // StartsWith allows more text to follow the named argument in the message.
        Assert.StartsWith(message, exception.Message);
    }

    /// <summary>
    /// Help can be asked for on the command or on any sub-command level. "--help balance" places
    /// the flag before the sub-command and still shows the sub-command's usage.
    /// </summary>
    [Theory]
    [InlineData("pay", ShellType.USER_SHELL, "--help", "Usage: pay [options] <username> <amount>")]
    [InlineData("changelog", ShellType.USER_SHELL, "-h", "Usage: changelog [options] [Target Changelog]")]
    [InlineData("user", ShellType.ADMIN_SHELL, "--help", "Usage: user [options] <sub-command> [sub-command arguments]")]
    [InlineData("user", ShellType.ADMIN_SHELL, "info --help", "Usage: user info [options] <username>")]
    [InlineData("user", ShellType.ADMIN_SHELL, "--help balance", "Usage: user balance [options] <action> [action arguments]")]
    [InlineData("user", ShellType.ADMIN_SHELL, "balance set --help", "Usage: user balance set [options] <username> <amount>")]
    public async Task Help_shows_the_usage_of_the_command_asked_for(string name, ShellType shell, string args, string usage)
    {
        Assert.StartsWith(usage, await Run(name, shell, args));
    }

    [Fact]
    public async Task Help_lists_named_arguments_with_aliases_and_value_types()
    {
        string text = await Run("changelog", ShellType.USER_SHELL, "--help");

        Assert.Contains("-r, --reverse", text);
        Assert.Contains("--from=<Version Number>", text);
        Assert.Contains("-h, --help", text);
    }

    /// <summary>
    /// Lookup is per shell. "bal" exists only in the user shell. "admin" is not a command inside
    /// the admin shell. "info" is only a sub-command of user.
    /// </summary>
    [Theory]
    [InlineData("bal", ShellType.USER_SHELL, true)]
    [InlineData("cls", ShellType.ADMIN_SHELL, true)]
    [InlineData("bal", ShellType.ADMIN_SHELL, false)]
    [InlineData("admin", ShellType.ADMIN_SHELL, false)]
    [InlineData("info", ShellType.ADMIN_SHELL, false)]
    public void Commands_are_found_only_in_their_shell(string name, ShellType shell, bool expected)
    {
        // The name counts as found if it matches either a command name or an alias.
        Assert.Equal(expected, Commands.CommandExists(name, shell) || Commands.CommandExistsByAlias(name, shell));
    }

    [Theory]
    [InlineData("user b", ShellType.ADMIN_SHELL, "user balance")]
    [InlineData("user balance s", ShellType.ADMIN_SHELL, "user balance set")]
    [InlineData("pin s", ShellType.USER_SHELL, "pin set")]
    [InlineData("cl", ShellType.ADMIN_SHELL, "clear")]
    public void Tab_completes_commands_and_sub_commands(string typed, ShellType shell, string expected)
    {
        // GetNext gives the completed line. Sub-commands complete after their parent word, e.g.
        // "user balance s" becomes "user balance set".
        Assert.Equal(expected, new AutoComplete(typed, shell).GetNext());
    }
}
