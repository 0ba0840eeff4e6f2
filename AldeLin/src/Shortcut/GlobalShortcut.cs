namespace AldeLin.Shortcut
{
	/// <summary>
	/// MobilaNAV global shortcuts, these shortcuts need aldelin for focus and available to use everytime
	/// </summary>
	public enum GlobalShortcut 
	{
		/// <summary>
		/// Members act on whatever has focus, in any page.
		/// </summary>
		Ok, Cancel, Up, Down, Right, Left, FirstExtraAction, SecondExtraAction, Reset, Current, Clear, StartScan, NextBarcodeField, BarcodePrefixFirstCharacter  
	};
}
