/*
 * Keeps the list of configured printers and saves it as XML through the platform file helper. Add
 * and Remove each call Save, which rewrites the whole file, and name checks there ignore case. The
 * static Print picks the platform's printer class for the connection kind from a cached list,
 * creates it by reflection, connects, prints only on a successful connect, and then closes it.
 */
using AldeLin;
using AldeLin.Barcode;
using AldeLin.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AldeLin.Printer
{
   public class PrinterManager
   {
      /// <summary>
      /// Base name of the configuration file; Load and Save both append .xml to it.
      /// </summary>
      private const string FILE_NAME_ZPL = "PrintersConfiguartion";
      public PrinterManager()
      {
         Printers = new List<PrinterSetting>();

      }
      public List<PrinterSetting> Printers;

      public void Load()
      {
         // Clearing first means a missing or empty file leaves no printers instead of stale
         // entries.
         Printers.Clear();
   
         _FilePath = $"{FILE_NAME_ZPL}.xml";
         if ( MNPlatform.Inst.SystemFileHelper.IsFileExists( _FilePath ) )
         {
            Stream fileStreamConfiguration = MNPlatform.Inst.SystemFileHelper.OpenFile( _FilePath, MNFileAccess.Read );
            try
            {
              // An empty file counts as no printers, because XmlSerializer throws on a stream with
              // no root element; the finally block still disposes the stream on this early return.
              if ( fileStreamConfiguration.Length==0)
              {
                return;
              }
              // Entries are appended to the existing list, so the Printers instance stays the same
              // object across loads.
              var printerXml = PrinterXml.ReadFrom( fileStreamConfiguration );
              foreach ( var printer in printerXml.Printers )
              { Printers.Add( printer ); }
            }
            finally
            {
               fileStreamConfiguration?.Dispose();
            }
         }
      }
      public void Save()
      {
         var printerXml = new PrinterXml();
         // A copy of the current list is what gets serialized.
         printerXml.Printers = Printers.ToList();
         _FilePath = $"{FILE_NAME_ZPL}.xml";
         Stream fileStreamConfiguration = MNPlatform.Inst.SystemFileHelper.OpenFile( _FilePath, MNFileAccess.WriteNew);
         try
         {
            printerXml.WriteTo( fileStreamConfiguration ); 
         }
         finally
         {
            fileStreamConfiguration?.Dispose();
         }
      }

      public void Add( PrinterSetting device )
      {
         // A name that matches an existing one, ignoring case, throws before the list changes, so
         // the file is not rewritten.
         if ( Exists( device.Name ))
            throw new AlreadyExistsException();
         Printers.Add( device );
         Save();
      }
      public void Remove( string printerName )
      {
        // Looks the name up ignoring case; if nothing matches, Remove receives null, the list is
        // unchanged, and the file is still rewritten.
        var printer = Printers.FirstOrDefault( x => x.Name.ToLower()== printerName.ToLower() );
        Printers.Remove( printer );
        Save();
      }
    

      public bool Exists( string name )
      {
         return Printers.Any( f => f.Name.ToLower() == name.ToLower() );
      }

      private string _FilePath;
      /// <summary>
      /// Platform printer classes, each paired with a Func&lt;bool&gt;; fetched from the platform
      /// on first use and then shared by all callers.
      /// </summary>
      private static List<KeyValuePair<Type, Func<bool>>> _ZplPrinters;
      public static IList<KeyValuePair<Type, Func<bool>>> GetAvailableZplPrinters()
      {
         if ( _ZplPrinters == null )
            _ZplPrinters = MNPlatform.Inst.GetAvailableZplPrinters();
         return _ZplPrinters;
      }

      public static Type GetPrinterType( Type printerType )
      {
         var printers = GetAvailableZplPrinters();
         // Returns the first registered class that passes the platform's assignability check
         // against the requested base, e.g. the platform's TCP class for PrinterTcpBase, or null
         // if none passes.
         var type = printers.Where( t => MNPlatform.Inst.IsTypeAssignableFrom( t.Key, printerType ) ).Select( kv => kv.Key ).FirstOrDefault();
         return type;
      }

      public static void Print( PrinterSetting printer,string zplString )
      {
        // Each kind uses its own Connect overload: serial gets the whole setting, USB and
        // Bluetooth the port name, TCP the IP address and port. Close runs even when Connect
        // returns false; any other printer type does nothing.
        switch ( printer.Type )
        {
          case PrinterSetting.PrinterType.Serial:
            {
              var serialPrinter = (PrinterSerialBase)Activator.CreateInstance(GetPrinterType(typeof(PrinterSerialBase)));
              if ( serialPrinter.Connect( printer ) )
              {
                serialPrinter.Print( zplString);
              }
              serialPrinter.Close();
              break; 
            }

          case PrinterSetting.PrinterType.Usb:
              {
              var usbPrinter = (PrinterUsbBase)Activator.CreateInstance(GetPrinterType(typeof(PrinterUsbBase)));
              if ( usbPrinter.Connect( printer.PortName ) )
              {
                usbPrinter.Print( zplString );
              }
              usbPrinter.Close();
               break; 
              }
          case PrinterSetting.PrinterType.Bluetooth:
             {
              var bluetoothPrinter = (PrinterBluetoothBase)Activator.CreateInstance(GetPrinterType(typeof(PrinterBluetoothBase)));
              if ( bluetoothPrinter.Connect( printer.PortName ) )
              {
                 bluetoothPrinter.Print( zplString );
              }
              bluetoothPrinter.Close();
                 break;
             }
          case PrinterSetting.PrinterType.Tcp:
              {
              var tcpPrinter = (PrinterTcpBase)Activator.CreateInstance(GetPrinterType(typeof(PrinterTcpBase)));
              if ( tcpPrinter.Connect( printer.IpAddress ,printer.PortNumber) )
              {
                 tcpPrinter.Print( zplString );
              }
              tcpPrinter.Close();
                 break; 
              }
           default: break;
        }
      }
      /// <summary>
      /// Reads the command file as UTF-8 and finds the printer by exact, case-sensitive name,
      /// unlike Exists and Remove.
      /// </summary>
      public void Print( string path, string printerName)
      {
        string translatedZPL = MNPlatform.Inst.SystemFileHelper.ReadFileContentInUTF8( path );
        var printer = Printers.FirstOrDefault( f => f.Name == printerName );
        Print( printer, translatedZPL );
      }
      
   }

}
