/*
 * Base class for printers, whose Print and Close do nothing until a subclass overrides them.
 * Static helpers encode a command string as UTF-8 bytes and convert or check MAC addresses written
 * as twelve hex digits, with or without colons.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace AldeLin.Printer
{
  public class PrinterBase
  {
    public virtual void Print( String zplString ) { }

    public static byte[] GetByteString( string ZplString )
    {
      var byteArray = Encoding.UTF8.GetBytes( ZplString );
      return byteArray;
    }

    public virtual void Close()
    {

    }

    /// <summary>
    /// Puts a colon after each pair of characters, e.g. 0011AABBCCDD becomes 00:11:AA:BB:CC:DD;
    /// input shorter than twelve characters is returned unchanged.
    /// </summary>
    public static String GetFormatedMacAddress( String macAddress )
    {
      String pattern1 = "(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})";
      String replacement = "$1:$2:$3:$4:$5:$6";
      return Regex.Replace( macAddress, pattern1, replacement );
    }

    public static String GetMacAddressWithoutFormat( String macAddress )
    {
      return Regex.Replace( macAddress, ":", "" );
    }
    /// <summary>
    /// Requires twelve characters once colons are removed, and only hex digits or colons, starting
    /// and ending with a digit; so 0011AABBCCDD and 00:11:AA:BB:CC:DD both pass.
    /// </summary>
    public static bool IsValidMacAddress( String macAddress )
    {
      return GetMacAddressWithoutFormat( macAddress ).Length == 12 && Regex.IsMatch( macAddress, "\\A\\b[0-9a-fA-F:]+\\b\\Z" );
    }


  }
}
