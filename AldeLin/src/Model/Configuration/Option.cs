/*
 * Holds one option value with its index and display caption.
 */
namespace AldeLin.Model.Configuration
{
    public class Option
    {
        public int Index { set; get; }
        public string Value { set; get; }
        public string Caption { set; get; }
    }
}
