/*
 * Implements the "help" command. Given a command name, it checks that the command exists in the
 * current shell and re-invokes it with "--help" so that command prints its own usage. Without a
 * name, it prints a header and then one line per command available in the shell, adding an alias
 * where one is registered.
 */
using LordeRen.CommandSystem;

namespace LordeRen.ShellCommands
{
    [RegisterCommand(ShellType.UNIVERSAL)]
    public sealed class HelpCommand : Command
    {
        public override string Name
            => "help";

        public override string Description
            => "Lists the available commands and provides\n" +
               "information on how to use the various commands.";

        /// <summary>
        /// Built per instance, so the header carries the running LordeRen version.
        /// </summary>
        private readonly string _help_header =
            $"LordeRen Help (v{Entrypoint.LordeRenVersion})\n\n" +
            $"Type 'help <command>' to view the syntax of a command.\n" +
            $"Here are the current available commands:\n";

        public HelpCommand(string args, ShellType shell) : base(args, shell)
        {
            AddPositionalArgument(
                new PositionalStringArgument(
                    "The command to view help information for.\n" +
                    "If this argument is not provided, the available commands will be listed instead.",
                    "command", 1, false
                )
            );
        }

        protected override async Task OnExecute(CommandOutput output)
        {
            output.AutoFlushConfiguration = CommandOutput.AutoFlush.NEVER;

            // The lookup name matches the "command" name given to the positional argument in the
            // constructor.
            var command_name = GetPositionalArgumentValue<string>("command");
            if (command_name is not null)
            {
                if (!Commands.CommandExists(command_name, ShellEnvironment))
                {
                    await output.WriteLine($"Command '{command_name}' does not exist!");
                    return;
                }

                await Commands.InvokeCommand(command_name, ShellEnvironment, "--help", output);
            }
            else
            {
                await output.WriteLine(_help_header);
                var aliases = Commands.GetCommandAliases(ShellEnvironment, static x => x.Name);
                
                foreach (var pair in Commands.GetCommandDescriptions(ShellEnvironment))
                {
                    // Multi-line descriptions are flattened so each command fits on one output
                    // line.
                    string alias = string.Empty, description = pair.Value.Replace('\n', ' ');
                    // Single throws unless exactly one alias entry exists for this command name; a
                    // null value means no alias. With alias "cl", the line reads "changelog (aka
                    // 'cl') - Displays the LordeRen client changelogs."
                    if (aliases.Single(x => x.Key == pair.Key).Value is string alias_name)
                    {
                        alias = $" (aka '{alias_name}')";
                    }

                    await output.WriteLine($"{pair.Key}{alias} - {description}");
                }

                await output.WriteLine();
            }
        }
    }
}
