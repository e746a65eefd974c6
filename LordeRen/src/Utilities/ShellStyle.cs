using System.Collections.Immutable;

namespace LordeRen.Utilities
{
    public sealed class ShellStyle
    {
        /// <summary>
        /// The ANSI Control Sequence Introducer. Each style becomes an SGR sequence of the form CSI
        /// parameters m.
        /// </summary>
        private const string CSI = "\u001b[";
        private static readonly ShellStyle _instance = new();
        public readonly Selection Bold = new("1");
        public readonly Selection Faint = new("2");
        public readonly Selection Italic = new("3");
        public readonly ShellStyle.Selection ResetStyle = new(sgrParameters: "0");
        public readonly Selection Underline = new("4");

        private ShellStyle()
        {
        }

        public static void Reset() => Console.Write(_instance.ResetStyle.FullSequence);
        public static void Use(Func<ShellStyle, Selection> selector)
            => Console.Write(selector(_instance).FullSequence);
        /// <summary>
        /// Merges several styles into one sequence, for example Bold and Underline give ESC[1;4m.
        /// No ';' follows the last parameter, as an empty one would be read as a reset.
        /// </summary>
        public static void Use(Func<ShellStyle, ImmutableArray<Selection>> selector)
        {
            var selections = selector(_instance);
            var style = new System.Text.StringBuilder(CSI);
            foreach (var selection in selections)
            {
                if (style.Length > CSI.Length) style.Append(';');
                style.Append(selection.SGRParameters);
            }

            style.Append('m');
            Console.Write(style.ToString());
        }

        public sealed class Selection
        {
            internal readonly string FullSequence;
            internal readonly string SGRParameters;

            internal Selection(string sgrParameters)
            {
                SGRParameters = sgrParameters;
                // Bold, for example, becomes ESC[1m.
                FullSequence = CSI + SGRParameters + "m";
            }
        }
    }
}
