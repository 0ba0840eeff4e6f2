using System;

namespace AldeLin.Model.Configuration
{
    //This is the Type of comparison with a value (VerifyField type comparison-filter defined in Field Element Rules)
	public enum ComparisonType 
	{
		/// <summary>
		/// Ordinal values follow member order, so add new members at the end.
		/// </summary>
		Equal, 
		NotEqual, 
		Greater, 
		GreaterOrEqual,
		Less,
		LessOrEqual
	}
}
