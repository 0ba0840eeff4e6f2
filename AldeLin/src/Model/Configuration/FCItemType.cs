/*
 * Lists field-control item kinds: visibility states, caption and colour settings, and workflow
 * validation toggles.
 */
namespace AldeLin.Model.Configuration
{
    public enum FCItemType { ReadOnly, Hidden, Edit, Caption, CaptionColor, ValueColor, WorkFlowSetFieldValidated, WorkFlowResetFieldValidation }
}
