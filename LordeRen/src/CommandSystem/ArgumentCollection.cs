/*
 * Holds a fixed set of command arguments and reads their values out of command-line text. The
 * constructor checks each argument for duplicate names and aliases, then sorts it into either a
 * boolean flag or a parsable valued argument. The collection stores flags ahead of valued
 * arguments for indexing and enumeration. The array overload of GetValue re-quotes spaced values
 * and joins the tokens into one string. The string overload then asks the matching flag or valued
 * argument to search that string.
 */
using System.Collections.Immutable;
using System.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LordeRen.CommandSystem;

[CollectionBuilder(typeof(ArgumentCollection), nameof(Create))]
public sealed class ArgumentCollection : IReadOnlyList<CommandArgument>
{
    /// <summary>
    /// Flags come before valued arguments here, so indexes do not follow the order the arguments
    /// were given in.
    /// </summary>
    private ImmutableList<CommandArgument> _inner;
    private ImmutableList<CommandFlag> _flag_arguments;
    /// <summary>
    /// Held as dynamic so GetValueFrom can be called on a ValuelessParameterizedCommandArgument of
    /// any type argument.
    /// </summary>
    private ImmutableList<dynamic> _parsable_arguments;

    public int Count => _inner.Count;

    /// <exception cref="ArgumentException">
    /// Argument with the same name or alias exists.
    /// Invalid argument type.
    /// </exception>
    public ArgumentCollection(IEnumerable<CommandArgument> arguments)
    {
        List<CommandFlag> flag_arguments = new();
        List<dynamic> parsable_arguments = new();

        foreach (var argument in arguments)
        {
            // Names and aliases are checked against every argument accepted so far, of both kinds.
            // A null alias is never checked, so several arguments may lack one.
            if (flag_arguments.Any(x => x.Name == argument.Name) || parsable_arguments.Any(x => x.Name == argument.Name))
            {
                throw new ArgumentException("Duplicate argument name: " + argument.Name);
            }

            if (argument.Alias != null)
            {
                if (flag_arguments.Any(x => x.Alias == argument.Alias) || parsable_arguments.Any(x => x.Alias == argument.Alias))
                {
                    throw new ArgumentException($"Duplicate argument alias: {argument.Alias}");
                }
            }

            if (argument is CommandFlag flag)
            {
                flag_arguments.Add(flag);
            }
            else
            {
                // A non-flag is accepted only if it is a ValuelessParameterizedCommandArgument
                // whose type argument implements IParsableArgument.
                bool is_valueless_parameterized = argument.GetType().GetGenericTypeDefinition() == typeof(ValuelessParameterizedCommandArgument<>);
                bool is_parsable = argument.GetType().GetGenericArguments()[0].GetInterfaces().Any(x =>
                    x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IParsableArgument<>)
                );

                if (is_valueless_parameterized && is_parsable)
                {
                    parsable_arguments.Add(argument);
                }
                else
                {
                    throw new ArgumentException("Invalid argument type: " + argument.GetType().Name);
                }
            }
        }

        _flag_arguments = ImmutableList.Create(flag_arguments.ToArray());
        _parsable_arguments = ImmutableList.Create(parsable_arguments.ToArray());

        var combined = new List<CommandArgument>();
        combined.AddRange(_flag_arguments);
        _parsable_arguments.ForEach(x => combined.Add(x));
        _inner = ImmutableList.CreateRange(combined);
    }
    
    public ArgumentCollection(params CommandArgument[] commandArgument)
        : this((IEnumerable<CommandArgument>)commandArgument) { }

    /// <summary>
    /// Lets a collection expression, e.g. <c>Arguments = [ ... ]</c>, build the collection.
    /// </summary>
    public static ArgumentCollection Create(ReadOnlySpan<CommandArgument> arguments) => new(arguments.ToArray());

    public T? GetValue<T>(string name, string[] args)
    {
        args = (string[])args.Clone();

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];

            // A token such as name=a b becomes name="a b", so its spaces stay inside one value
            // after joining. A token that both starts and ends with a quote is left as it is.
            if (arg.Contains('=') && arg.Contains(' '))
            {
                if (!arg.StartsWith('\"') || !arg.EndsWith('\"'))
                {
                    var sb = new StringBuilder(arg);

                    for (int j = 0; j < sb.Length; j++)
                    {
                        // Existing quotes are escaped first. Incrementing j skips past the quote
                        // that the inserted backslash pushed forward, so that quote is not escaped
                        // again.
                        if (sb[j] == '\"')
                        {
                            sb.Insert(j, '\\');
                            j++;
                        }
                    }

                    sb.Append('\"');
                    for (int j = 0; j < sb.Length; j++)
                    {
                        if (sb[j] == '=')
                        {
                            // The opening quote goes right after the first '=' only, so later '='
                            // signs stay inside the quoted value.
                            sb.Insert(j + 1, '\"');
                            break;
                        }
                    }
                    args[i] = sb.ToString();
                }
            }
        }

        var sb_args = new StringBuilder();
        foreach (var arg in args)
        {
            sb_args.Append($"{arg} ");
        }
        // Drops the trailing space. An empty array yields an empty string.
        if (sb_args.Length > 0)
        {
            sb_args.Remove(sb_args.Length - 1, 1);
        }

        return GetValue<T>(name, sb_args.ToString());
    }

    public T? GetValue<T>(string name, string args)
    {
        bool is_bool = typeof(T) == typeof(bool);
        var flag = is_bool ? _flag_arguments.Where(x => x.Name == name).AsQueryable() : null;

        // For bool, a flag with that name wins, and if there is none the lookup falls through to
        // valued arguments. Single cannot fail because the constructor rejects duplicate names.
        if (is_bool && flag!.Any())
        {
            return (dynamic)flag!.Single().SearchIn(args);
        }

        var valued = _parsable_arguments.Where(x => x.Name == name).AsQueryable();

        if (!valued.Any())
        {
            // An unknown name returns default rather than throwing.
            return default;
        }

        var argument = valued.Single();

        dynamic? parsed = argument.GetValueFrom(args);

        // A null result from GetValueFrom also returns default, so callers cannot tell it apart
        // from an unknown name.
        if (parsed == null)
        {
            return default;
        }

        // A value of another type throws instead of being converted.
        if (parsed.Value is not T)
        {
            throw new InvalidCastException(string.Format("Expected type {0}, but got {1}", typeof(T).Name, parsed.Value.GetType().Name));
        }

        return (T)parsed.Value;
    }

    /// <summary>
    /// Each access builds a new empty instance.
    /// </summary>
    public static ArgumentCollection Empty => new(ArraySegment<CommandArgument>.Empty);

    public IEnumerator<CommandArgument> GetEnumerator()
        => _inner.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();

    public CommandArgument this[int index] => _inner[index];
}
