/*
 * Lists card page shortcuts: refresh, delete, field and nav bar toggles, and nav bar moves.
 */
namespace AldeLin.Shortcut
{
	public enum CardShortcut {Refresh, Delete, ShowHideFields, ShowHideNavBar, NavBarPrev, NavBarNext, NavBarFirst, NavBarLast, NavBarAdd};
}
