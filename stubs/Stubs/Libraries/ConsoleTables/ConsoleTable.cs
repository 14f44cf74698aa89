// Stand-in for ConsoleTables (2.7.0 is netstandard2.1 only): unserved for net48 here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ConsoleTables
{
    /// <summary>
    /// Renders rows as a bordered text table; unlike ConsoleTables, AddRow here does not check a
    /// row's length against the column count.
    /// </summary>
    public class ConsoleTable
    {
        private readonly ConsoleTableOptions _options;
        private readonly List<string[]> _rows = new List<string[]>();

        public ConsoleTable(ConsoleTableOptions options) => _options = options;

        public ConsoleTable AddRow(params object[] values)
        {
            _rows.Add(values.Select(v => v?.ToString() ?? "").ToArray());
            return this;
        }

        public override string ToString()
        {
            var lines = new[] { _options.Columns.ToArray() }.Concat(_rows).ToList();
            var widths = Enumerable.Range(0, lines.Max(l => l.Length))
                .Select(i => lines.Max(l => i < l.Length ? l[i].Length : 0)).ToArray();
            var border = "+" + string.Concat(widths.Select(w => new string('-', w + 2) + "+"));
            var text = new StringBuilder().AppendLine(border);
            foreach (var line in lines)
                text.AppendLine("| " + string.Join(" | ", widths.Select((w, i) => (i < line.Length ? line[i] : "").PadRight(w))) + " |")
                    .AppendLine(border);
            if (_options.EnableCount)
                text.AppendLine(" Count: " + _rows.Count);
            return text.ToString();
        }
    }
}
