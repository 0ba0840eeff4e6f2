namespace AldeLin.Model.Configuration
{
    /// <summary>
    /// Stored as integers, so new operations go after Modification (10).
    /// </summary>
    public enum OperationType { PosAdjmt, NegAdjmt, TransferFieldsCreating, TransferFieldsLookup, Multiplication, TransferFieldsMin, TransferFieldsMax, TransferFieldsAvg, TransferFieldsSum, TransferFieldsCount, Modification } //Modification is added at the end because of saved integer value purpose
}
