/*
 * Custom exception that only forwards its three constructor forms to Exception and adds no
 * members.
 */
using System;
using AldeLin.Card;

namespace AldeLin.WebService.Exceptions
{
	public class AldeLinException : Exception
	{
		public AldeLinException()
		{
		}

		public AldeLinException(String message) : base(message)
		{
		}

		public AldeLinException(String message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
