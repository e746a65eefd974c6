/*
 * Implements the "changelog" command, which reads a text file of version-tagged sections, splits
 * it with a regex into a map from version to text sorted by version, and prints the sections that
 * pass every filter the user supplied. The constructor registers one optional positional version,
 * two flags and four version-valued options. OnExecute turns each supplied value into a predicate
 * and keeps only entries that satisfy all of them. It then optionally reverses the ascending order
 * and writes the texts with a rule of '=' characters between them. The parsed map is cached in a
 * static field after the first read, so later runs in the same process skip the file.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using LordeRen.CommandSystem;
using LordeRen.Configuration;
using LorroRo.Versioning;

namespace LordeRen.ShellCommands
{
    [RegisterCommand(ShellType.UNIVERSAL)]
    public sealed partial class ChangelogCommand : Command
    {
        private const string _filename = "changelog.txt";
        /// <summary>
        /// Printed only between two entries, never after the last one.
        /// </summary>
        private static readonly string _separator = new string('=', 40);
        private static LorroRo.Logging.Logger _logger => Entrypoint.Logger;
        /// <summary>
        /// Stays null until ReadChangelogs parses the file once; its keys are kept in ascending
        /// order by the PreviewVersion comparer, which gives the default oldest-first output.
        /// </summary>
        private static ImmutableSortedDictionary<PreviewVersion, string>? ChangelogCache = null;

        public override string Name
            => "changelog";

        public override string Description
            => "Displays the LordeRen client changelogs.";

        protected override string Remarks
            => "The optional positional argument is used to only show\n" +
               "the changelog of a specific version. The filtering\n" +
               "options have no relation to this and accept their own\n" +
               "arguments. It's unlikely that you'd want to use these\n" +
               "features together.\n\n" +
               "It should be noted that multiple filtering options can\n" +
               "be used at once to show a specific range of changelogs.";

        public ChangelogCommand(string args, ShellType shell) : base(args, shell)
        {
            AddPositionalArgument(
                new PositionalPreviewVersionArgument(
                    "The specific version to get the changelog of.",
                    "Target Changelog", 1, false
                )
            );
            Arguments = new ArgumentCollection(
                commandArgument: new CommandArgument[]
                {
                    new CommandFlag(
                        "new",
                        "Show only the changelogs for the versions released since\n" +
                        "the previous version you updated from. If this is not\n" +
                        "known, the latest changelog will be shown instead."
                    ),
                    new CommandFlag(
                        "reverse",
                        "Reverses the changelog order by printing from\n" +
                        "newest to oldest rather than oldest to newest.",
                        shortname: 'r'
                    ),
                    new ValuelessParameterizedCommandArgument<PreviewVersionArgument>(
                        "from",
                        "Show only the versions since (and including) the given version."
                    ),
                    new ValuelessParameterizedCommandArgument<PreviewVersionArgument>(
                        "to",
                        "Show only the versions up to (and including) the given version."
                    ),
                    new ValuelessParameterizedCommandArgument<PreviewVersionArgument>(
                        "before",
                        "Show only the versions before (but excluding) the given version."
                    ),
                    new ValuelessParameterizedCommandArgument<PreviewVersionArgument>(
                        "after",
                        "Show only the versions after (but excluding) the given version."
                    )
                }
            );
        }

        /// <summary>
        /// Group 1 is a bracketed header with no brackets inside, followed by at least 40 '='
        /// characters. Group 2 is the body, matched lazily up to the next such header or the end of
        /// input; Singleline lets '.' cross newlines. For example "[1.0]" plus 40 '=' then "\nFixed
        /// X\n", then "[1.1]" plus 40 '=' then "\nAdded Y", yields 1.0 → "\nFixed X\n" and 1.1 →
        /// "\nAdded Y".
        /// </summary>
        [GeneratedRegex(@"\[([^\[\]]+)\](?:={40,})(.+?(?=(?:\[[^\[\]]+\]={40,})|$))", RegexOptions.Singleline)]
        private static partial Regex ChangelogSplitRegex();
        private static async Task<ImmutableSortedDictionary<PreviewVersion, string>> ReadChangelogs()
        {
            if (ChangelogCache is not null)
                return ChangelogCache;
            // The relative file name is resolved against the process working directory.
            var changelogs_raw = await File.ReadAllTextAsync(_filename);
            ChangelogCache = ChangelogSplitRegex()
                .Matches(changelogs_raw)
                .ToImmutableSortedDictionary(
                    match => PreviewVersion.Parse(match.Groups[1].Value),
                    match => match.Groups[2].Value
                );
            return ChangelogCache;
        }

        protected override async Task OnExecute(CommandOutput output)
        {
            output.AutoFlushConfiguration = CommandOutput.AutoFlush.NEVER;
            // Capacity 6 covers the six possible filters: target, from, to, before, after and new.
            List<Func<PreviewVersion, bool>> filterRequirements = new(capacity: 6);

            PreviewVersion? target = GetPositionalArgumentValue<PreviewVersion>(position: 1);
            PreviewVersion? from   = GetArgumentValue<PreviewVersion?>("from");
            PreviewVersion? to     = GetArgumentValue<PreviewVersion?>("to");
            PreviewVersion? before = GetArgumentValue<PreviewVersion?>("before");
            PreviewVersion? after  = GetArgumentValue<PreviewVersion?>("after");
            var show_only_new = GetFlag("new");
            var reverse       = GetFlag("reverse");

            // Each supplied value adds one predicate and they are ANDed, so options narrow a range
            // together: from 1.2 with before 1.5 keeps 1.2, 1.3 and 1.4. With no filters the list
            // stays empty, All returns true, and every changelog is shown.
            if (target is not null)
                filterRequirements.Add(version => version == target);
            if (from is not null)
                filterRequirements.Add(version => version >= from);
            if (to is not null)
                filterRequirements.Add(version => version <= to);
            if (before is not null)
                filterRequirements.Add(version => version < before);
            if (after is not null)
                filterRequirements.Add(version => version > after);

            // With a known previous version, only strictly newer entries are kept; otherwise
            // entries at or above the current version are kept.
            if (show_only_new)
            {
                var state = await AppState.Load();
                if (state.PreviousVersion is not null)
                    filterRequirements.Add(version => version > state.PreviousVersion);
                else
                    filterRequirements.Add(version => version >= state.CurrentVersion);
            }

            var changelogs = await ReadChangelogs();
            // Where keeps the dictionary's ascending order, so results run oldest to newest unless
            // reversed.
            var results = changelogs
                .Where(kv => filterRequirements.All(filter => filter(kv.Key)))
                .ToList();
            if (reverse)
                results.Reverse();

            await _logger.LogAsync("INFO", $"Found {results.Count} changelogs that met the search criteria.");
            // With zero matches only this message is printed, with no separator.
            if (results.Count is 0)
            {
                await output.WriteLine("Could not find any changelogs that meet the search criteria.");
                return;
            }

            // For three results this writes entry, separator, entry, separator, entry.
            for (var i = 0; i < results.Count; i++)
            {
                await output.WriteLine(results[i].Value);
                if (i + 1 < results.Count)
                    await output.WriteLine(_separator);
            }
        }
    }
}
