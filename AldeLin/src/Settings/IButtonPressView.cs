/*
 * Declares a view that shows a shortcut name and reports a pressed key as an int.
 */
using System;
namespace AldeLin.Settings
{
	public interface IButtonPressView: IViewBase
	{
		void SetKeyPressed(Action<int> keyPressed);
		void SetShortcutName(string shortcutName);
	}
}
