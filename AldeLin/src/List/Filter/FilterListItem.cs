/*
 * Row data for the saved-filter list: a filter's name plus whether it is the default, which colors
 * the name with the first-line color instead of black.
 */
using AldeLin.ViewModelController;

namespace AldeLin.List.Filter
{
    public class FilterListItem
    {
        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public MNColor NameColor
        {
            get
            {
                if (IsDefault)
                {
                    return new MNColor(MNColorType.FirstLine);
                }
                else
                {
                    return new MNColor(MNColorType.Black);
                }
            }
        }
    }
}
