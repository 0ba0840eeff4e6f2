/*
 * Pairs an operation type with destination and source fields, a value and a filter type.
 */
using System;

namespace AldeLin.Model.Configuration
{
    public class Operation
    {
        public OperationType Type { get; set; }
		public Field DestField { get; set; }
        public Field SourceField { get; set; }
        public string Value { get; set; }
        public FilterType FilterType { get; set; }

        /// <summary>
        /// Matches only the exact text NOW, the same test as Filter.
        /// </summary>
        internal bool IsCurrentTimeSetNeeded()
        {
            return Value == "NOW";
        }
    }
}
