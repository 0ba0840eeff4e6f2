using AldeLin;

namespace AldeLin.Printer 
{
  /// <summary>
  /// Represents common printer base class for usb printing.
  /// </summary>
  public class PrinterUsbBase : PrinterBase {
    /// <summary>
    /// Connects the specified usb printer.
    /// </summary>
    /// <param name="portName">The portName</param>
    /// <returns>True if it is connected; false otherwise.</returns>
    public virtual bool Connect( string portName )
    {
      // Returning false means Print is skipped and only Close runs.
      return false;
    }
  }
}
