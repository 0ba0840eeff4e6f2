/*
 * Describes one filter between a destination and a source field, with a value, filter type and
 * comparison type, and formats it as readable text.
 */
using System.Text;

namespace AldeLin.Model.Configuration
{
	public class Filter
	{
		public Field DestField { get; set; }
        public Field SourceField { get; set; }
        public string Value { get; set; }
        public FilterType Type { get; set; }
		public ComparisonType ComparisonType { get; set; }
        /// <summary>
        /// True only for the exact literal NOW; case and spacing matter.
        /// </summary>
        public bool IsCurrentTimeSetNeeded { get { return Value == "NOW"; } }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat(" {0}, {1}:", Type, ComparisonType);
			sb.AppendLine();
			if (DestField != null)
			{
				sb.AppendFormat(" Dst={0},", DestField.Name);
				sb.AppendLine();
			}
			if (SourceField != null)
			{
				sb.AppendFormat(" Src={0}", SourceField.Name);
				sb.AppendLine();
			}
			// A null value prints as empty, and a missing field is left out rather than printed.
			sb.AppendFormat(" Value={0}", Value ?? string.Empty);

			return sb.ToString();
		}
	}
}
