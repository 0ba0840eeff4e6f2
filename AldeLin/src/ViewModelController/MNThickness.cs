namespace AldeLin.ViewModelController
{
    /// <summary>
    /// Holds four double edge values; the constructor takes them in left, top, right, bottom order,
    /// and each stays settable afterwards.
    /// </summary>
    public class MNThickness
    {
        public MNThickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Bottom { get; set; }

        public double Left { get; set; }

        public double Right { get; set; }

        public double Top { get; set; }
    }
}
