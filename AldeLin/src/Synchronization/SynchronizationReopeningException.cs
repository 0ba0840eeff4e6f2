/*
 * An exception that wraps another, keeping its message and inner exception, and carries the change
 * log item involved.
 */
namespace AldeLin.Synchronization
{
	public class SynchronizationReopeningException : System.Exception
	{
		public VisibleChangeLogItem ChangeLogItem { get; private set; }
		public SynchronizationReopeningException(System.Exception ex, VisibleChangeLogItem changeLogItem) : base(ex.Message, ex)
		{
			ChangeLogItem = changeLogItem;
		}
	}
}
