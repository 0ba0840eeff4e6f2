namespace AldeLin.Model.Configuration
{
    //BeCareful: Codes saved as int, dont change
    public enum StageActionType { FinishStage, ResetStage, Finish, Reset }
}
