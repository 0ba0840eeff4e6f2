/*
 * Declares a reader type that adds nothing to BarcodeReaderBase beyond calling its constructor.
 */
namespace AldeLin.Barcode
{
    public class BarcodeReaderNFCBase : BarcodeReaderBase
    {
        public BarcodeReaderNFCBase()
            : base()
        {
        }
    }
}
