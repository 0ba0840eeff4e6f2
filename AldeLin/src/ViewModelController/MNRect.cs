namespace AldeLin.ViewModelController
{
    /// <summary>
    /// Holds a rectangle as a double X and Y position plus Width and Height, all settable after
    /// construction.
    /// </summary>
    public class MNRect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public MNRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }
}
