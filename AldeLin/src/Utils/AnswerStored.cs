namespace AldeLin.Utils
{
    /// <summary>
    /// This enum is the same as ThreeStateAnswerType
    /// </summary>
    public enum AnswerStored
    {
        /// <summary>
        /// Numeric values are explicit, so stored answers keep their meaning if members are
        /// reordered; zero means no answer yet.
        /// </summary>
        NOT_SET = 0,
        NO = 1,
        YES = 2,
    }
}
