/*
 * Lists the two main menu actions, creating or opening.
 */
namespace AldeLin.Model.Configuration
{
    public enum MainMenuAction { Create, Open }
}
