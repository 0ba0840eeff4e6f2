/*
 * Backs the dialog for adding or editing one printer. It fills the view from a setting, checks
 * what the user entered, prints a test label, discovers Bluetooth devices and saves. Test printing
 * and discovery run through BackgroundWorkStarter, whose finish callbacks log an exception and
 * show its message. Saving removes the edited printer's old name first, adds it back if the new
 * name clashes, and then has the list controller refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Utils.BackgroundWorkHelper;
using AldeLin.Printer;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin;
using AldeLin.ViewModelController;
namespace AldeLin.Settings.PrinterSettings
{
  public  class PrinterSettingsController:  ControllerBase
    {

      IPrinterSettingsView _View;
      private List<BluetoothDevice> _DiscoveredBluetoothDevices;
      PrinterListController _ZplListController;
      /// <summary>
      /// Name of the printer being edited; it stays null until SetConfiguration is called, and
      /// TrySavePrinter then has nothing to remove or restore.
      /// </summary>
      string _PrinterName;
      /// <summary>
      /// The setting passed to SetConfiguration, added back by TrySavePrinter if saving under the
      /// new name fails.
      /// </summary>
      PrinterSetting _OriginalPrinter;

    public PrinterSettingsController( IPrinterSettingsView view,PrinterListController listController )
          : base( view )
        { 
          _View = view;
          // The discovery button is wired once, so each click starts a background scan through
          // OnBluetoothDiscover.
          _View.BluetoothDiscoverButtonClicked( OnBluetoothDiscover );
          _ZplListController = listController;
    }
      public void SetConfiguration( PrinterSetting printer )
      {
        // A Bluetooth address without any colon is rewritten in colon form, e.g. 0011AABBCCDD as
        // 00:11:AA:BB:CC:DD; this changes the passed setting itself, before it is kept as the
        // original.
        if ( printer.Type == PrinterSetting.PrinterType.Bluetooth && !printer.PortName.Contains(":") )
        {
          printer.PortName = PrinterBase.GetFormatedMacAddress( printer.PortName );
        }
        _PrinterName = printer.Name;
        _OriginalPrinter = printer;

        _View.SetConfiguration( printer );
      }

      /// <summary>
      /// A short ZPL label, from ^XA to ^XZ, that prints one barcode of 123456789 at position 10,10
      /// as the test print.
      /// </summary>
      string ZplStringTest ="^XA\r\n\t\t\t\t^BY2,3,100\r\n\t\t\t\t^FO10,10^B2^FD123456789^FS\r\n\t\t\t\t^XZ";

      public void StartConnect( PrinterSetting deviceSettings )
      {
        // Printing runs in the background, and OnConnectionFinished receives any exception it
        // throws.
        BackgroundWorkStarter.Start( _View, view => { ConnectToPrinter( deviceSettings ); }, OnConnectionFinished );
      }
      void OnConnectionFinished( Exception ex )
      {
        if ( ex != null )
        {
          Trace.LogError( ex );
          MNPlatform.Inst.MessageBoxHelper.ShowError( ex.Message );
        }
      }

      void ConnectToPrinter( PrinterSetting deviceSettings )
      {
        _View.ProgressMessage = Strings.PLEASE_WAIT;

        // When Connect returns false, Print returns quietly, so the user sees an error only for a
        // thrown exception.
        PrinterManager.Print( deviceSettings, ZplStringTest );
        
      }
      void BluetoothDiscovering( IProgressView view )
      {
        _View.ProgressMessage = Strings.PLEASE_WAIT;

        // A fresh instance of the platform's Bluetooth printer class is found the same way
        // PrinterManager.Print finds it.
        var bluetoothPrinter = (PrinterBluetoothBase)Activator.CreateInstance(PrinterManager.GetPrinterType(typeof(PrinterBluetoothBase)));

        _DiscoveredBluetoothDevices =  bluetoothPrinter.BluetoothDevices;
        // With no devices found, one placeholder entry with no address is listed, so the view
        // shows a message instead of an empty list.
        if ( _DiscoveredBluetoothDevices == null || _DiscoveredBluetoothDevices.Count == 0 )
        {
          _DiscoveredBluetoothDevices = new List<BluetoothDevice>
          {
            new BluetoothDevice {FriendlyName = Strings.PRINT_NO_DEVICE_FOUND}
          };
          return;
        }
        // Only on Win8 are discovered addresses rewritten into colon form; other platforms keep
        // them as reported.
        if ( MNPlatform.Inst.PlatformType != MNPlatformType.Win8 )
          return;
        for ( int i = 0; i < this._DiscoveredBluetoothDevices.Count; i++ )
        {
          _DiscoveredBluetoothDevices[i].Address = PrinterBluetoothBase.GetFormatedMacAddress( _DiscoveredBluetoothDevices[i].Address );
        }
      }

      public void OnBluetoothDiscover()
      {
        BackgroundWorkStarter.Start( _View, BluetoothDiscovering, BluetoothDiscoveringFinish );
      }

      void BluetoothDiscoveringFinish( Exception ex )
      {
        if ( ex != null )
        {
          Trace.LogError( ex );
          MNPlatform.Inst.MessageBoxHelper.ShowError( ex.Message );
          return;
        }
        // The view gets the list only after a scan without an exception; on error it is not
        // updated.
        _View.DiscoveredPrinters = this._DiscoveredBluetoothDevices;
      }
      /// <summary>
      /// Shows an error and returns false on the first problem. TCP needs an IP address and a
      /// non-zero port. Bluetooth off Win8 needs a selected device, and on Win8 a valid MAC, so an
      /// empty one fails there as an invalid address. Serial and USB settings always pass.
      /// </summary>
      bool ValidateSettings(PrinterSetting deviceSettings )
      {
        if ( deviceSettings.Type == PrinterSetting.PrinterType.Tcp )
        {
          if ( string.IsNullOrEmpty( deviceSettings.IpAddress ) ||
            deviceSettings.PortNumber == 0 )
          {
            MNPlatform.Inst.MessageBoxHelper.ShowError( Strings.PRINT_PORT_CANNOT_BE_EMPTY );
            return false;
          }
          return true;
        }
        if ( deviceSettings.Type == PrinterSetting.PrinterType.Bluetooth )
        {
          if ( MNPlatform.Inst.PlatformType != MNPlatformType.Win8 && string.IsNullOrEmpty( deviceSettings.PortName ) )
          {
            MNPlatform.Inst.MessageBoxHelper.ShowError( Strings.PRINT_NO_SELECTED_DEVICE );
            return false;
          }
          if ( MNPlatform.Inst.PlatformType== MNPlatformType.Win8 && !PrinterBase.IsValidMacAddress( deviceSettings.PortName ) )
          {
            MNPlatform.Inst.MessageBoxHelper.ShowError( Strings.PRINT_INVALID_MAC_ADDRESS );
            return false; 
          }
          return true;
        }

        return true;
      }
      


      /// <summary>
      /// Test and Save both read the view's current setting, and an exception from that is shown as
      /// a format error. Test returns false every time, while Save returns true only after a
      /// successful save and list refresh.
      /// </summary>
      public List<ModalDialogButton> GetButtons()
      {

        return new List<ModalDialogButton>
        {     
          new ModalDialogButtonText(Strings.PRINT_TEST, null ,() =>
          {
            PrinterSetting printer = null;
            try
            {
              printer = _View.GetCurrentSetting();
            }
            catch ( Exception e )
            {
              Trace.LogError( e );
              MNPlatform.Inst.MessageBoxHelper.ShowError( Strings.FORMAT_ERROR );
              
              return false;
            }
            if ( ValidateSettings( printer ) )
              StartConnect( printer );
            
            // The result is false whether or not printing started, since the print finishes in the
            // background.
            return false;
          }),
          new ModalDialogButtonText(Strings.MENU_SAVE, null,()=>
          {
            PrinterSetting printer = null;
            try
            {
              printer = _View.GetCurrentSetting();
            }
            catch ( Exception e )
            {
              Trace.LogError( e );
              MNPlatform.Inst.MessageBoxHelper.ShowError( Strings.FORMAT_ERROR );
              return false;
            }
            if ( !ValidateSettings( printer ) )
              return false;
            if ( TrySavePrinter(printer))
            {
              _ZplListController.RefreshPrinterNames();
              return true;
            }
              return false;
          } ),
          new ModalDialogButtonText(ModalDialogButtonType.Close)
        };
      
      }
      /// <summary>
      /// An empty name is rejected first. The old name is removed before Add, so saving an edited
      /// printer under its own name is not a duplicate; Remove and Add each rewrite the file.
      /// </summary>
      public bool TrySavePrinter( PrinterSetting device )
      {
        if ( string.IsNullOrEmpty( device.Name ) )
        {
          MNPlatform.Inst.MessageBoxHelper.ShowError( Strings.PRINT_NAME_CANNOT_BE_EMPTY );
          return false;
        }
        if ( _PrinterName != null )
          SessionManager.Instance.PrinterManager.Remove( _PrinterName );
        try
        {
          SessionManager.Instance.PrinterManager.Add( device );
          return true;
        }
        catch ( AlreadyExistsException )
        {
          // Example: editing Label1 and renaming it Office while office exists removes Label1,
          // then Add throws because names match ignoring case, Label1's original setting is added
          // back, and false is returned.
          if ( _PrinterName != null )
            SessionManager.Instance.PrinterManager.Add( _OriginalPrinter );
          MNPlatform.Inst.MessageBoxHelper.ShowError( Strings.PRINT_NAME_ALREADY_EXISTS );
          return false;
        }
      }
    }

   
}
