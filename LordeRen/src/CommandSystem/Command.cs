using LordeRen.Utilities;
using ZalnoRix.LordeRenAPI;
using LorroRo.Logging;
using System.Text.RegularExpressions;

namespace LordeRen.CommandSystem
{
    /// <summary>
    /// Encapsulates a named operation supported by this utility.
    /// </summary>
    public abstract class Command : ICommandComponent
    {
        /// <summary>
        /// Starts with only the help flag, so --help works even if a derived class never sets
        /// Arguments.
        /// </summary>
        ArgumentCollection arguments = new ArgumentCollection([HelpGenerator.HelpFlag]);
        readonly List<ICommandComponent> _positional_arguments = new List<ICommandComponent>();

        /// <summary>
        /// The name of this command. If this will be used as a subcommand,
        /// this name CANNOT contain spaces. This is defined as the name
        /// that you will type into the console to execute this command.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// The description for this command. This is used for documentation
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// Defines the actual steps to take when executing this command.
        /// </summary>
        /// <exception cref="NotificationException">
        /// An exception that yields a single message to the console and doesn't log the command.
        /// </exception>
        protected abstract Task OnExecute(CommandOutput output);

        /// <summary>
        /// Defines all arguments that are specific to this command.
        /// </summary>
        public ArgumentCollection Arguments
        {
            get => arguments;
            protected set
            {
                // The help flag is always appended last, so a derived class can never remove it by
                // replacing the collection. The array is one longer than the given collection to
                // hold it.
                CommandArgument[] args = new CommandArgument[value.Count + 1];
                for (int i = 0; i < value.Count; ++i)
                    args[i] = value[i];
                args[^1] = HelpGenerator.HelpFlag;
                arguments = new ArgumentCollection(args);
            }
        }

        /// <summary>
        /// The fully qualified name of this command, consisting of all parent command names, if any. 
        /// </summary>
        public virtual string FullName => Name;

        /// <summary>
        /// Helpful tips and tricks to use when using this command.
        /// </summary>
        protected virtual string? Remarks => null;

        /// <summary>
        /// Whether or not the help text will be automatically displayed when the --help flag is used.
        /// </summary>
        protected virtual bool AutoHandleHelp => true;

        /// <summary>
        /// An alias of this command's name, which can be used instead of the full name during execution from the CLI.
        /// This is primarily used for subcommands only, and the user will still need to type in the parent command.
        /// </summary>
        public virtual string? Alias => null;

        /// <summary>
        /// The arguments that were provided to the constructor for this command.
        /// </summary>
        protected string RawArguments { get; }

        protected int? PositionalArgumentsStartIndex { get; }

        protected ShellType ShellEnvironment { get; private init; }

        protected static LordeRenClient Client => LordeRenShell.Client;

        protected static LordeRenAdministrator AdminClient => LordeRenShell.AdminClient;

        protected static Logger Logger => Entrypoint.Logger;

        private static Regex StandardArgumentRegex
            => ValuelessParameterizedCommandArgument<StringArgument>.FullArgumentRegex();
        
        protected Command(string args, ShellType shell)
        {
            ShellEnvironment = shell;
            // Padding with one space at each end lets flag patterns that expect surrounding
            // whitespace match at the very start and end of the input. Empty input becomes two
            // spaces.
            RawArguments = ' ' + args + ' ';

            // Every match of a standard named argument is blanked with the same number of spaces,
            // so indexes in the result still line up with RawArguments. The first character that
            // is not a space marks where positional arguments begin.
            string new_raw_args = StandardArgumentRegex.Replace(RawArguments, x => new string(' ', x.Length));
            // Stays null when the input holds only named arguments or nothing at all.
            PositionalArgumentsStartIndex = null;
            for (int i = 0; i < new_raw_args.Length; ++i)
            {
                if (new_raw_args[i] != ' ')
                {
                    PositionalArgumentsStartIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns help information to display to the user about this command, as per specifications in
        /// the this command's class.
        /// </summary>
        public virtual string GetHelpText()
        {
            return GetHelpText(null);
        }

        protected string GetHelpText(string? usage_override)
        {
            return HelpGenerator.GenerateHelpText(new HelpConfiguration(FullName, Description, Remarks, Arguments, _positional_arguments)
            {
                UsageOverride = usage_override
            });
        }

        public static string GetNameOfDerivative(Type derivative)
        {
            return GetValueFromDerivative(derivative, static x => x.Name);
        }

        public static string GetFullNameOfDerivative(Type derivative)
        {
            return GetValueFromDerivative(derivative, static x => x.FullName);
        }

        public static string GetAliasOfDerivative(Type derivative)
        {
            return GetValueFromDerivative(derivative, static x => x.Alias);
        }

        public static string GetDescriptionOfDerivative(Type derivative)
        {
            return GetValueFromDerivative(derivative, static x => x.Description);
        }

        public static string GetHelpTextOfDerivative(Type derivative)
        {
            return GetValueFromDerivative(derivative, static x => x.GetHelpText());
        }

        private static T GetValueFromDerivative<T>(Type derivative, Func<Command, T> selector)
        {
            // Every derived command needs a public constructor taking (string, ShellType), because
            // it is built here with empty arguments just to read a member. Any work done in that
            // constructor runs on each call.
            dynamic dyn_derivative = Activator.CreateInstance(derivative, string.Empty, ShellType.UNIVERSAL)!;
            return selector(dyn_derivative);
        }

        /// <summary>
        /// Invokes the <see cref="Command"/> or one of its derivatives.
        /// </summary>
        /// <param name="type">The exact type of the command to construct and invoke. Passing in the wrong type
        /// will result in unexpected behavior.</param>
        /// <param name="args">A string containing all arguments that the command will parse.</param>
        /// <param name="output">The output to use throughout the command to feed to the console.</param>
        public static async Task InvokeAsync(Type type, ShellType shell, string args, CommandOutput output)
        {
            // Exactly one public generic method named InvokeAsync must exist, or Single throws.
            // The parameter order here, args then shell then output, must match the generic
            // overload, not this method.
            await (Task)typeof(Command).GetMethods().Single(static x => x is { Name: nameof(InvokeAsync), IsGenericMethod: true })
                .MakeGenericMethod(type)
                .Invoke(null, [args, shell, output])!;
        }

        /// <summary>
        /// Invokes the command specified in the type argument with the data specified.
        /// </summary>
        /// <typeparam name="T">The type of command to invoke.</typeparam>
        /// <param name="args">A <see langword="string"/> of arguments to parse.</param>
        /// <param name="shell">The environment that this command belongs to (either the tool or server shell).</param>
        /// <param name="output">The output to write information to while executing this command.</param>
        public static async Task InvokeAsync<T>(string args, ShellType shell, CommandOutput output)
            where T : Command
        {
            await ((T)Activator.CreateInstance(typeof(T), args, shell)!).InvokeAsync(output);
        }

        /// <summary>
        /// Calls <see cref="OnExecute"/>.
        /// </summary>
        public virtual async Task InvokeAsync(CommandOutput output)
        {
            if (!await OnStartExecute(output))
                return;

            await OnExecute(output);
        }

        private async Task<bool> OnStartExecute(CommandOutput output)
        {
            // Help is checked before required positional arguments, so --help still works when
            // required arguments are missing.
            if (GetValue<bool>("help"))
            {
                if (AutoHandleHelp)
                {
                    await output.WriteLine(GetHelpText());
                    return false;
                }

                // With automatic help turned off, execution goes on and the command itself must
                // handle the help flag.
                return true;
            }

            // Only required positional arguments are checked here. Optional ones are parsed when
            // they are read.
            foreach (dynamic component in _positional_arguments.Where(static x => ((dynamic)x).Required))
            {
                component.GetValueIn(RawArguments, PositionalArgumentsStartIndex, out RetrievalStatus status);
                // We don't care about the actual value at this point, just whether or not the component is valid.
                switch (status)
                {
                    case RetrievalStatus.PARSE_FAILURE:
                        throw new InvalidSyntaxException(
                            $"Invalid value for: <{component.Name}>! Type '{Name} --help' for more information.");
                    case RetrievalStatus.NOT_FOUND:
                        throw new InvalidSyntaxException(
                            $"Missing required argument: <{component.Name}>! Type '{Name} --help' for more information.");
                    case RetrievalStatus.SUCCESS:
                        break;
                    default:
                        // Guards against a RetrievalStatus value that this switch does not handle.
                        throw new ArgumentOutOfRangeException();
                }
            }

            return true;
        }

        public T? GetValue<T>(string standard_argument)
        {
            // Named arguments are read only from the text before the positional section, so a
            // positional value that looks like a flag is not taken as one. With no positional
            // section, the final padding space is dropped.
            return Arguments.GetValue<T>(standard_argument, RawArguments[..(PositionalArgumentsStartIndex ?? RawArguments.Length - 1)]);
        }

        /// <summary>
        /// Adds an argument to the positional arguments' list.
        /// </summary>
        protected virtual void AddPositionalArgument(ICommandComponent positional_argument)
        {
            Type? positional_type = positional_argument.GetType().BaseType;
            // Only direct subclasses of PositionalArgument<T> are accepted. A class one level
            // further down fails this check.
            if (positional_type is not { IsGenericType: true } || positional_type.GetGenericTypeDefinition() != typeof(PositionalArgument<>))
                throw new ArgumentException("The given argument does not inherit from PositionalArgument<T>", nameof(positional_argument));
            // Each position may be held by one argument only. A duplicate is rejected.
            if (_positional_arguments.Cast<dynamic>().Any(item => item.Position == ((dynamic)positional_argument).Position))
                throw new ArgumentException($"Position {((dynamic)positional_argument).Position} is already occupied.");

            // A required argument may not sit at or after the position of any optional one, so
            // required arguments always come first. Both sides of the rule are checked against the
            // arguments already added, so the order in which arguments are added does not matter.
            if (((dynamic)positional_argument).Required ?
                _positional_arguments.Cast<dynamic>().Any(item => !item.Required && item.Position <= ((dynamic)positional_argument).Position) :
                _positional_arguments.Cast<dynamic>().Any(item => item.Required && item.Position >= ((dynamic)positional_argument).Position))
            {
                throw new ArgumentException("A required argument was placed after one or more optional arguments.",
                    nameof(positional_argument));
            }

            _positional_arguments.Add(positional_argument);
        }
        
        protected bool GetFlag(string name)
        {
            return GetArgumentValue<bool>(name);
        }

        protected T? GetArgumentValue<T>(string name)
        {
            // Unlike GetValue, this searches the whole raw input, including the positional
            // section.
            return Arguments.GetValue<T>(name, RawArguments);
        }

        protected T? GetPositionalArgumentValue<T>(int position)
        {
            IQueryable<ICommandComponent> argument = _positional_arguments.Where(x => ((dynamic)x).Position == position).AsQueryable();
            // An unknown position gives default instead of throwing, unlike the lookup by name.
            if (!argument.Any())
                return default;

            dynamic actual_argument = argument.Single();
            T? retVal = actual_argument.GetValueIn(RawArguments, PositionalArgumentsStartIndex, out RetrievalStatus status);
            // A null with NOT_FOUND is returned as the default value. Only a parse failure throws.
            if (retVal is null && status == RetrievalStatus.PARSE_FAILURE)
                throw new ArgumentException($"Actual value was not of type: {typeof(T).Name}");

            return retVal;
        }

        protected T? GetPositionalArgumentValue<T>(string name)
        {
            for (int i = 0; i < _positional_arguments.Count; ++i)
            {
                // Looks up by the argument's own position, whatever the order it was added in.
                if (_positional_arguments[i].Name == name)
                    return GetPositionalArgumentValue<T>((int)((dynamic)_positional_arguments[i]).Position);
            }

            throw new IndexOutOfRangeException($"No positional argument with the name '{name}' was found.");
        }
    }
}
