/*
 * Checkbox editor with a caption; IsChecked can be read and changed after Init.
 */
namespace AldeLin.Card.ModifyControl
{
    public interface IBooleanEditorView : IViewBase
    {
        void Init(bool isChecked, string text);
        bool IsChecked { get; set; }
    }
}
