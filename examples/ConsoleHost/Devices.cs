// The console host's stand-ins for the devices a phone has and a console lacks: a picture gallery (a picture file whose
// path the user types), a signature pad (a typed name drawn as the signature), the phone's contacts (a contact the user
// types; an export saved as a vCard file), ZPL label printers (network, Bluetooth: the label written to a file), a GPS
// receiver (a typed position) and a keyboard-wedge barcode scanner (a typed barcode). Each says on the console what it did.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using AldeLin;
using AldeLin.Barcode;
using AldeLin.Card;
using AldeLin.Card.Contact;
using AldeLin.Card.Signature;
using AldeLin.Common.ViewModelController;
using AldeLin.GPSTracking;
using AldeLin.Printer;
using AldeLin.Utils;

namespace ConsoleHost
{
    /// <summary>The words of the devices on every screen: scan (while the keyboard scanner is on) and gps (while tracking runs).</summary>
    static class Devices
    {
        /// <summary>The app's data folder, where the core keeps its files.</summary>
        public static string Folder(string name)
        {
            string folder = MNPlatform.Inst.SystemFileHelper.GetFullPath(name).Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void Add(Screen screen, IViewBase view)
        {
            if (BarcodeManager.IsCharacterMode && BarcodeManager.ReaderInstance != null && !screen.Words.ContainsKey("scan"))
                screen.Words["scan"] = () => Program.Ask("Barcode", text => Scan(view, text));
            if (GPSTracking.Running)
                screen.Words["gps"] = () => Program.Ask("Position (latitude longitude [accuracy in m])", GPSTracking.Record);
        }

        /// <summary>A keyboard-wedge scanner types the barcode between its prefix (STX) and postfix (Enter); double quotes keep outer spaces.</summary>
        public static void Scan(IViewBase view, string text)
        {
            Keyboard.Press(view, 2, '\x02');
            foreach (char c in text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text)
                Keyboard.Press(view, char.ToUpperInvariant(c), c);
            Keyboard.Press(view, 13, '\r');
        }
    }

    /// <summary>The picture gallery: the next typed line is a picture file's path; pictures are saved as JPEG at the size the core asks.</summary>
    class PictureFiles : IPictureImportHandler
    {
        public bool CanTakePicture { get { return false; } }
        public bool IsDialogVisible { get; private set; }
        public void TakePicture(Action<PictureImportInfo> pictureTakenDel) { }

        public void SelectPicture(Action<PictureImportInfo> pictureTakenDel)
        {
            IsDialogVisible = true;
            Program.Ask("Picture file", path =>
            {
                IsDialogVisible = false;
                var stream = new MemoryStream(File.ReadAllBytes(path));
                var image = Image.FromStream(stream);
                pictureTakenDel(new PictureImportInfo(stream, image, image.Width, image.Height, path));
            });
        }

        public void SavePictureToJpg(PictureResizeInfo info)
        {
            using (var picture = new Bitmap((Image)((PictureImportInfo)info).ImageAsBitmap, info.NewWidth, info.NewHeight))
                SaveJpeg(picture, info.NewFilePath);
        }

        public static void SaveJpeg(Image picture, string path)
        {
            var jpeg = new MemoryStream();
            picture.Save(jpeg, ImageFormat.Jpeg);
            Directory.CreateDirectory(Path.GetDirectoryName(MNPlatform.Inst.SystemFileHelper.GetFullPath(path)));
            MNPlatform.Inst.SystemFileHelper.Write(path, jpeg.ToArray());
        }
    }

    /// <summary>The signature pad: the signature is the typed name, drawn on a white picture when the dialog's OK saves it.</summary>
    class SignatureView : MNViewModelBase, ISignatureView
    {
        public string Name = "";

        public void SaveSignature(string path, Action savedCallback)
        {
            using (var picture = new Bitmap(400, 120))
            using (var graphics = Graphics.FromImage(picture))
            using (var font = new Font(FontFamily.GenericSerif, 28, FontStyle.Italic))
            {
                graphics.Clear(Color.White);
                graphics.DrawString(Name, font, Brushes.Black, 10, 30);
                PictureFiles.SaveJpeg(picture, path);
            }
            savedCallback();
        }

        public void OnReShow() { }
    }

    /// <summary>The phone's contacts: an imported contact is typed as "name; phone; email" (an empty line cancels), an exported one saved as Contacts/&lt;name&gt;.vcf.</summary>
    class ContactHelper : ContactImportExportHelperBase
    {
        protected override void ShowContactSelector(Action<ContactInfo> onContactSelected)
        {
            Program.Ask("Contact (name; phone; email)", line =>
            {
                if (line == "")
                    return;
                var parts = line.Split(';').Select(p => p.Trim()).Concat(new[] { "", "" }).ToArray();
                onContactSelected(new ContactInfo { Name = parts[0], PhoneNumber = parts[1], Email = parts[2] });
            });
        }

        protected override void ExportContact(ContactInfo contact, Action<bool> onContactExported)
        {
            string file = Path.Combine(Devices.Folder("Contacts"), contact.Name + ".vcf");
            if (File.Exists(file))
                throw new AlreadyExistsException();
            var lines = new List<string> { "BEGIN:VCARD", "VERSION:3.0" };
            Action<string, string> add = (tag, value) => { if (!string.IsNullOrEmpty(value)) lines.Add(tag + ":" + value); };
            add("FN", contact.Name);
            add("TEL;TYPE=WORK", contact.PhoneNumber);
            add("TEL;TYPE=CELL", contact.PhoneNumberMobile);
            add("EMAIL", contact.Email);
            if (string.Concat(contact.AddressStreet, contact.AddressCity, contact.AddressZipCode, contact.AddressCountry) != "")
                add("ADR", ";;" + contact.AddressStreet + ";" + contact.AddressCity + ";;" + contact.AddressZipCode + ";" + contact.AddressCountry);
            add("URL", contact.HomePage);
            lines.Add("END:VCARD");
            File.WriteAllLines(file, lines);
            Console.WriteLine("(contacts) " + contact.Name + " saved in " + file);
            onContactExported(true);
        }
    }

    /// <summary>A ZPL label printer on the network: each label it gets is added to Printed/&lt;address&gt;_&lt;port&gt;.zpl.</summary>
    class FilePrinter : PrinterTcpBase
    {
        string _File;

        public static List<KeyValuePair<Type, Func<bool>>> Printers()
        {
            return new List<KeyValuePair<Type, Func<bool>>>
            {
                new KeyValuePair<Type, Func<bool>>(typeof(FilePrinter), () => true),
                new KeyValuePair<Type, Func<bool>>(typeof(BluetoothFilePrinter), () => true)
            };
        }

        public override bool Connect(string ip, int port)
        {
            _File = Path.Combine(Devices.Folder("Printed"), ip + "_" + port + ".zpl");
            return true;
        }

        public override void Print(string zplString)
        {
            Append(_File, zplString);
        }

        /// <summary>Adds a label to a printer's file and says so.</summary>
        internal static void Append(string file, string zplString)
        {
            File.AppendAllText(file, zplString);
            Console.WriteLine("(printer) label printed in " + file);
        }
    }

    /// <summary>A Bluetooth ZPL label printer, the one device its search finds: each label it gets is added to Printed/&lt;address without colons&gt;.zpl.</summary>
    class BluetoothFilePrinter : PrinterBluetoothBase
    {
        string _File;

        public override List<BluetoothDevice> BluetoothDevices
        {
            get { return new List<BluetoothDevice> { new BluetoothDevice { Address = "00:11:22:33:44:55", FriendlyName = "ZPL printer" } }; }
        }

        public override bool Connect(string macAddress)
        {
            _File = Path.Combine(Devices.Folder("Printed"), GetMacAddressWithoutFormat(macAddress) + ".zpl");
            return true;
        }

        public override void Print(string zplString)
        {
            FilePrinter.Append(_File, zplString);
        }
    }

    /// <summary>The GPS receiver: while tracking runs, the word gps records a typed position in the login's settings database.</summary>
    class GPSTracking : GPSTrackingManagerBase
    {
        public static bool Running;

        protected override void StartLocationManager() { Running = true; }
        protected override void StopLocationManager() { Running = false; }

        public static void Record(string line)
        {
            var numbers = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => double.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            SessionManager.Instance.SettingsByLogin.InsertGPSTrackingPosition(new GPSTrackingPosition(DateTime.UtcNow, numbers[1], numbers[0], numbers.Length > 2 ? numbers[2] : 10, 0));
            Console.WriteLine("(gps) position recorded");
        }
    }
}
