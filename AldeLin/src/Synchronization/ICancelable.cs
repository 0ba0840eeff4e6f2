/*
 * Declares a single Cancel operation for work that can be cancelled.
 */
namespace AldeLin.Synchronization
{
    public interface ICancelable
    {
		void Cancel ();
    }
}
