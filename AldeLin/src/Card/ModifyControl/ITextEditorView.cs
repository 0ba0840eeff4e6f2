/*
 * Text editor bound to a field configuration, with barcode and read-only options; DataLength is
 * read-only.
 */
using AldeLin.Model.Configuration;

namespace AldeLin.Card.ModifyControl
{
    public interface ITextEditorView : IViewBase
    {
        void Init(string text, bool barcodingEnabled, Field field, bool isReadOnly);
        string Text { get; set; }
        int DataLength { get; }
    }
}
