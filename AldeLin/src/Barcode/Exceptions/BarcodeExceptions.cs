/*
 * Defines exceptions for barcode scanning. The two scanner exceptions fall back to a message from
 * the Strings resources when none is given, and also accept a caller message, an inner exception
 * or both; only the initialization exception pairs the resource message with an inner exception.
 * RegExBarcodeException has only a parameterless constructor, so it carries the base Exception
 * default message.
 */
using System;
using AldeLin.Barcode;
using AldeLin.Resources.Strings;

namespace AldeLin.Barcode.Exceptions
{
	/// <summary>
	/// Thrown if barcode reader initialization fails.
	/// </summary>
	public class BarcodeScannerInitializationException : Exception
	{

		public BarcodeScannerInitializationException () : base (Strings.ERROR_BARCODE_INITIALIZATION_FAILED)
		{

		}

		public BarcodeScannerInitializationException (string message) : base (message)
		{

		}

		public BarcodeScannerInitializationException (string message, Exception innerException) : base (message, innerException)
		{

		}

		public BarcodeScannerInitializationException (Exception innerException) : base (Strings.ERROR_BARCODE_INITIALIZATION_FAILED, innerException)
		{

		}

	}

	/// <summary>
	/// Thrown if the current device does not support any barcode scanner.
	/// </summary>
	public class BarcodeScannerNotSupportedException : Exception
	{
		public BarcodeScannerNotSupportedException () : base (Strings.ERROR_BARCODE_NOT_SUPPORTED)
		{
		}

		public BarcodeScannerNotSupportedException (string message) : base (message)
		{
		}

		public BarcodeScannerNotSupportedException (string message, Exception innerException) : base (message, innerException)
		{
		}
	}

	public class RegExBarcodeException : Exception
	{
		public RegExBarcodeException ()
		{
		}

	}
}
