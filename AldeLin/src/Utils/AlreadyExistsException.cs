/*
 * An exception type that adds nothing to Exception; only its type carries meaning.
 */
using System;

namespace AldeLin.Utils
{
	public class AlreadyExistsException : Exception
	{
	}
}
