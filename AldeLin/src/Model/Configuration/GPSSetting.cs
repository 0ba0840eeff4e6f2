/*
 * Holds the GPS upload interval, minimum distance and minimum time interval.
 */
namespace AldeLin.Model.Configuration
{
    public class GPSSetting
    {
        public int UploadInterval { get; set; }
        public int MinimumDistance { get; set; }
        public int MinimumTimeInterval { get; set; }
    }
}
