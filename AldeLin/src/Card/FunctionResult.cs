/*
 * Carries a file path, file name and returned value as strings.
 */
namespace AldeLin.Card
{
    public class FunctionResult
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string ReturnValue { get; set; }
    }
}
