/*
 * One saved printer: its name, its connection kind, and a TCP address and port, on top of the
 * serial settings it extends.
 */
using AldeLin;
using AldeLin.Barcode;
using System;

namespace AldeLin.Printer
{
  public class PrinterSetting: SerialSettings
  {
    public string Name { get; set; }

    public enum PrinterType
    {
      Serial,
      Usb,
      Bluetooth,
      Tcp
    }
    public PrinterType Type { get; set; }
    public int PortNumber { get; set; }
    public string IpAddress { get; set; }
    public string FriendlyName { get; set; }
  }
}
