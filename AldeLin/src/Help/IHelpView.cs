/*
 * Declares help categories and a view initialised with one of them.
 */
namespace AldeLin.Help
{
    public enum HelpType { List, Card, Report, Sync, Settings, None }
	
    public interface IHelpView : IViewBase
    {
        void Init(HelpType type);
    }
}
