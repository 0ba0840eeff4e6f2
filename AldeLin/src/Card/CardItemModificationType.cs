/*
 * Source of a card item change: manual, operation, function, or operation with uploaded result.
 */
namespace AldeLin.Card
{
    public enum CardItemModificationType
    {
        Manually,
        ByOperation,
        ByFunction,
        ByOperationButUploadResult
    }
}
