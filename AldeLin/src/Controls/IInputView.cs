/*
 * Single input prompt with a description and optional password masking; Value is read back.
 */
namespace AldeLin.Controls
{
    public interface IInputView : IViewBase
    {
        void Init(string value, string description, bool isPassword);
        string Value { get; }
    }
}
