/*
 * Decides from a field's configuration whether its card row shows, optionally checking field
 * control, and whether it is editable, optionally for workflow.
 */
using AldeLin.Model.Configuration;

namespace AldeLin.Card
{
    public interface ICardItemVisibility
    {
        bool IsCardItemRowVisibleByConfig(Field field);
        bool IsCardItemRowVisibleByConfig(Field field, bool checkFieldControl);

        bool IsCardItemEditable(Field field, bool forWorkflow);
    }
}
