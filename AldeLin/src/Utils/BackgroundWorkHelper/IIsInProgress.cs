 /*
  * Exposes one read-only flag telling whether background work is running.
  */
 namespace AldeLin.Utils.BackgroundWorkHelper
{
    public interface IIsInProgress
    {
        bool IsInProgress
        {
            get;
        }
    }
}
