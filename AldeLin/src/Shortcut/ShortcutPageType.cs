using System.Collections.Generic;

namespace AldeLin.Shortcut
{
	//This is the type of the Shortcut Dialog, display the shortcuts of each page, or arrange global ones
	public enum ShortcutPageType { Global, List, Card, SynchronizationList}
}
