/*
 * Selects between a card item's original and its modified value.
 */
namespace AldeLin.Card
{
    public enum CardItemValueType
    {
        Original,
        Modified
    }
}
