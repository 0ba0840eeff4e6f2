using AldeLin;

namespace AldeLin.Printer 
{
  /// <summary>
  /// Represents common printer base class for serial printing.
  /// </summary>
  public class PrinterSerialBase : PrinterBase
   {
      /// <summary>
      /// Connects the specified serial printer.
      /// </summary>
      /// <param name="serialPortSettings">The serial port settings.</param>
      /// <returns>True if it is connected; false otherwise.</returns>
      public virtual bool Connect( PrinterSetting serialPortSettings )
      {
         // Returning false means Print is skipped and only Close runs.
         return false;
      }
   }
}
