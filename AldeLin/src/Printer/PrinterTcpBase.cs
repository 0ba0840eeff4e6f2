using AldeLin;


namespace AldeLin.Printer 
{
  /// <summary>
  /// Represents common printer base class for tcp printing.
  /// </summary>
  public class PrinterTcpBase: PrinterBase 
  {
    /// <summary>
    /// Connects the specified tcp printer.
    /// </summary>
    /// <param name="ip">ip address</param>
    /// <param name="port">port</param>
    /// <returns>True if it is connected; false otherwise.</returns>
    public virtual bool Connect( string ip, int port )
    {
      // Returning false means Print is skipped and only Close runs.
      return false;
    }
  }
}
