using System.Collections.Generic;
using System.Linq;

namespace AldeLin.Shortcut
{
	//This type lets difference between shortcuts. for example when you want do remove one of the same kind from a dictionary
	public enum ShortcutType {Global, List, Card, CardField, SyncList}
}
