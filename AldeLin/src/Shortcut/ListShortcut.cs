namespace AldeLin.Shortcut
{
	/// <summary>
	/// The insert order follows member order, so new shortcuts go at the end.
	/// </summary>
	public enum ListShortcut { Add, Own, Filter, Sort, Refresh}; //note: do not change the order because we insert by this order
}
