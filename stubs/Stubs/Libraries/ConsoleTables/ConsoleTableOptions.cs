// Stand-in for ConsoleTables (2.7.0 is netstandard2.1 only): unserved for net48 here.
using System.Collections.Generic;

namespace ConsoleTables
{
    public class ConsoleTableOptions
    {
        public IEnumerable<string> Columns { get; set; }
        /// <summary>
        /// Here Columns defaults to null and EnableCount to false, while ConsoleTables defaults
        /// them to an empty list and true.
        /// </summary>
        public bool EnableCount { get; set; }
    }
}
