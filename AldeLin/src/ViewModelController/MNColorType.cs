/*
 * Named colour roles used by views. Custom is value 0, so an unset MNColorType means Custom.
 * RequiredName and DisabledName both remain defined, so stored values after them keep their
 * positions.
 */
namespace AldeLin.ViewModelController
{
    public enum MNColorType
    {
        Custom,
        Black,
        FirstLine,
        RequiredName,           // Deprecated. Use DisabledName instead.
        DisabledName,
        WorkflowNotValidated,
        WorkflowValidated,
        White,
        Dark,
        LightBlue,
        AldeLinBlue,
        BlueLinks,
        DarkBlue,
        LightFirstLine,
        MainBackground,
        MNMenuItemFocusedBackgroundColor,
        MNMenuItemFocusedTextColor,
        MNMenuItemNormalTextColor,
        NavigationToolbarBackground,
        SecondaryFontColor
    }
}
