/*
 * Drives the customer card's device actions through the console host while offline: picture,
 * signature, barcode scan, contact import and export, label printing and a typed GPS position.
 * Offline prepends the new profile and the Card lines, which log in and go offline, to each test's
 * own lines. Alpha then opens customer C0001 from the refreshed list, and Sync runs a
 * synchronization so offline changes reach the server. The tests check either the server's blob
 * folders and tables or the files the host writes under DataHome. ServerBlob loads the one file
 * the server stored in a named blob folder as a bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace AldeLin.Tests
{
    /// <summary>The customer card's device actions through the console host and its device stand-ins, offline as the customer pages are.</summary>
    public class ConsoleHostDeviceTests
    {
        /// <summary>
        /// Logs in with the profile's password, then confirms Go offline with &lt;Yes&gt;.
        /// </summary>
        static readonly string[] Card = { "1", "diag-pass", "2", "menu", "Go offline", "<Yes>" };
        static readonly string[] Alpha = { "Customers", "<Refresh>", "Alpha Ltd. | C0001" };
        /// <summary>
        /// Opens Synchronization and answers &lt;No&gt; before and after &lt;Synchronize&gt;, since
        /// only its upload matters here.
        /// </summary>
        static readonly string[] Sync = { "menu", "Synchronization", "<No>", "<Synchronize>", "<No>" };
        /// <summary>
        /// The exact expected print for Alpha Ltd.: its name, its city and its number, taken from
        /// the card. Both printer tests compare the whole file with it.
        /// </summary>
        const string Label = "^XA\n^FO40,40^A0N,40,40^FDAlpha Ltd.^FS\n^FO40,100^A0N,30,30^FDCity: Springfield^FS\n^FO40,150^BCN,80,Y,N,N^FDC0001^FS\n^XZ\n";

        static string Offline(DiagnosticsRun run, params string[] lines)
        {
            return run.Host(run.NewProfile().Concat(Card).Concat(lines).ToArray());
        }

        static Bitmap ServerBlob(DiagnosticsRun run, string folder)
        {
            // Single fails the test unless the folder holds exactly one file, so a missing or a
            // repeated upload is also caught.
            return new Bitmap(Directory.GetFiles(Path.Combine(run.ServerData, "blobs", folder)).Single());
        }

        [Fact]
        public void PictureFromTypedPathIsResizedStoredAndUploadedBySync()
        {
            using (var run = new DiagnosticsRun())
            {
                string photo = Path.Combine(run.DataHome, "photo.png");
                // 800 x 600 is a 4:3 picture, so the Small size checked below is 320 x 240,
                // keeping the ratio.
                using (var picture = new Bitmap(800, 600))
                    picture.Save(photo, ImageFormat.Png);
                string output = Offline(run, Alpha.Concat(new[] { "<Picture>", photo, "Small" }).Concat(Sync).ToArray());
                Assert.Contains("== Upload\n   Choose the image size\n[1] Small\n[2] Medium\n[3] Original\n", output);
                using (var uploaded = ServerBlob(run, "18_C0001_Picture"))
                    Assert.Equal(new Size(320, 240), uploaded.Size);
                // The server row is No and Picture_Size joined by a tab, so index 1 is the stored
                // size, which must equal the blob file's byte length.
                Assert.Equal(new FileInfo(Directory.GetFiles(Path.Combine(run.ServerData, "blobs", "18_C0001_Picture")).Single()).Length.ToString(),
                    run.ServerRows("18_Customer.tsv", "No", "Picture_Size").Single(r => r.StartsWith("C0001")).Split('\t')[1]);
            }
        }

        [Fact]
        public void SignatureTypedOnThePadIsSavedAndUploadedBySync()
        {
            using (var run = new DiagnosticsRun())
            {
                // The name typed on the pad must leave ink on the saved bitmap: the check below
                // looks along row 50 for a pixel with brightness below 0.5.
                Offline(run, Alpha.Concat(new[] { "<Signature>", "1", "Jane Doe", "<OK>" }).Concat(Sync).ToArray());
                using (var signature = ServerBlob(run, "18_C0001_Signature"))
                    Assert.Contains(Enumerable.Range(0, signature.Width).Select(x => signature.GetPixel(x, 50).GetBrightness()), b => b < 0.5);
            }
        }

        [Fact]
        public void BarcodeScannedOnTheCardFillsTheBarcodeField()
        {
            using (var run = new DiagnosticsRun())
            {
                // The scanner is set up first, in character mode, from scans of a quoted digit
                // string and both alphabets. A scan on the open card then fills Barcode. "back"
                // and reopening C0001 show that the value was kept on the record.
                string output = Offline(run, new[] { "menu", "Settings", "( ) Character mode", "Configure barcode scanner", "scan", "\" 1234567890 \"", "<Continue>",
                    "scan", "abcdefghijklmnopqrstuvwxyz", "scan", "ABCDEFGHIJKLMNOPQRSTUVWXYZ", "<Skip>", "<Skip>", "<OK>", "<OK>" }
                    .Concat(Alpha).Concat(new[] { "scan", "4006381333931", "back", "Alpha Ltd. | C0001" }).ToArray());
                Assert.Contains("> Alpha Ltd. | C0001\n== Home > Customers > Customer: Alpha Ltd. (offline)\n[1] No.: C0001\n[2] Name: Alpha Ltd.\n[3] City: Springfield\n" +
                    "[4] Balance: 1,250.5\n[5] Contact: \n[6] Phone No.: \n[7] Email: \n[8] Barcode: 4006381333931\n", output);
            }
        }

        [Fact]
        public void ContactImportFillsTheCardAndExportSavesItsContact()
        {
            using (var run = new DiagnosticsRun())
            {
                // Import splits the typed line at semicolons into contact, phone and email. The
                // first Export writes the .vcf file, and the second Export runs into that existing
                // file.
                string output = Offline(run, Alpha.Concat(new[] { "<Import/Export>", "Import", "Jane Doe; +358 40 123 4567; jane@alpha.example", "<Import/Export>", "Export",
                    "<Import/Export>", "Export" }).ToArray());
                Assert.Contains("[5] Contact: Jane Doe\n[6] Phone No.: +358 40 123 4567\n[7] Email: jane@alpha.example\n", output);
                // The written vCard keeps the phone's plus sign but drops its spaces.
                Assert.Equal(new[] { "BEGIN:VCARD", "VERSION:3.0", "FN:Jane Doe", "TEL;TYPE=WORK:+358401234567", "EMAIL:jane@alpha.example", "END:VCARD" },
                    File.ReadAllLines(Path.Combine(run.DataHome, "AldeLin", "Contacts", "Jane Doe.vcf")));
                // The run ends on the second Export's refusal, because a contact file with that
                // name exists.
                Assert.EndsWith("== Error\n   A contact with this name already exists.\n[1] <OK>\n", output);
            }
        }

        [Fact]
        public void LabelPrintedOnTheSetUpPrinterHoldsTheCardsValues()
        {
            using (var run = new DiagnosticsRun())
            {
                // A network printer is added from a typed host; the printed file is named after
                // that host and a port number.
                Offline(run, new[] { "menu", "Settings", "Printer configuration", "<Add printer>", "1", "Shelf", "( ) Network", "4", "127.0.0.1", "<Save>", "<Close>", "<OK>" }
                    .Concat(Alpha).Concat(new[] { "<Print label>" }).ToArray());
                Assert.Equal(Label, File.ReadAllText(Path.Combine(run.DataHome, "AldeLin", "Printed", "127.0.0.1_9100.zpl")));
            }
        }

        [Fact]
        public void LabelPrintedOnTheBluetoothPrinterFoundBySearchHoldsTheCardsValues()
        {
            using (var run = new DiagnosticsRun())
            {
                // Search lists a found Bluetooth printer; the printed file is named after its
                // identifier with the colons removed.
                Offline(run, new[] { "menu", "Settings", "Printer configuration", "<Add printer>", "1", "Belt", "Search", "( ) ZPL printer 00:11:22:33:44:55", "<Save>", "<Close>", "<OK>" }
                    .Concat(Alpha).Concat(new[] { "<Print label>" }).ToArray());
                Assert.Equal(Label, File.ReadAllText(Path.Combine(run.DataHome, "AldeLin", "Printed", "001122334455.zpl")));
            }
        }

        [Fact]
        public void TypedGpsPositionIsUploadedWhenTheConfigurationIsDownloadedAgain()
        {
            using (var run = new DiagnosticsRun())
            {
                // Swaps the profile's user and password for rep, so the uploaded coordinate row
                // names rep as its user.
                var profile = run.NewProfile().Select(l => l == "diag" ? "rep" : l == "diag-pass" ? "rep-pass" : l);
                // "gps" takes three typed values; going offline downloads the configuration again,
                // and that is when the position is uploaded.
                run.Host(profile.Concat(new[] { "1", "rep-pass", "2", "gps", "60.1699 24.9384 5", "menu", "Go offline", "<Yes>" }).ToArray());
                // The first Skip(2) drops the table's two header lines, and the per-row Skip(2)
                // drops each row's first two columns before the compare.
                Assert.Equal(new[] { "60.1699\t24.9384\t5\tDiagnostics\trep" }, File.ReadAllLines(Path.Combine(run.ServerData, "schema", "AldeLinCoordinate.tsv"))
                    .Skip(2).Select(l => string.Join("\t", l.Split('\t').Skip(2))));
            }
        }
    }
}
