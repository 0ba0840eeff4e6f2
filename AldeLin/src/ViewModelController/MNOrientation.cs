/*
 * Screen orientation; None is 0, the default when unset.
 */
namespace AldeLin.ViewModelController
{
	public enum MNOrientation
	{
		None,
		Landscape,
		Portrait,
	}
}
