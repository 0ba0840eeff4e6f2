/*
 * Lists stage operations: validate, three reset variants and two finish variants.
 */
using AldeLin.Model;

namespace AldeLin.ListAndCard.ActionProcessing
{
    public enum StageManipulationType { Validate, ResetField, ResetStage, Reset, Finish, FinishStage}
}
