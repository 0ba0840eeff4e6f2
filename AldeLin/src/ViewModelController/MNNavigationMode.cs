/*
 * How a page was reached; New is 0, the default.
 */
namespace AldeLin.ViewModelController
{
    public enum MNNavigationMode
    {
        New,
        Back,
        Forward,
        Refresh    
    };
}
