namespace AldeLin.Shortcut
{
	/// <summary>
	/// As with ListShortcut, append only, since items are inserted in this order.
	/// </summary>
	public enum SynchronizationListShortcut { PendingOnly, Synchronize, DismissAll, StatusRefresh, UploadForAdmin}; //note: do not change the order because we insert by this order
}
