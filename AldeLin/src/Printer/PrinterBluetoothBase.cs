/*
 * A discovered Bluetooth device, shown by its friendly name, and a Bluetooth printer base whose
 * Connect returns false and whose device list is null unless a subclass overrides them.
 */
using AldeLin;
using System.Collections.Generic;

namespace AldeLin.Printer
{
   public class BluetoothDevice    {
     public string Address { get; set; }
     public string FriendlyName { get; set; }
     public override string ToString()
     {
       return FriendlyName;
     }
   }

   public class PrinterBluetoothBase: PrinterBase {
      public virtual bool Connect( string macAddress )
      {
         return false;
      }

    public virtual List<BluetoothDevice> BluetoothDevices
    {
      get { return null; } 
    
    }
  }
}
