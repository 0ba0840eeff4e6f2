namespace AldeLin.Card
{
    /// <summary>
    /// Outcome of a card refresh: ok, error, closed, move to next, or a dialog opened.
    /// </summary>
    public enum CardRefreshResult
    {
        Ok,
        Error,
        Closed,
        Next,
        DialogOpened
    }
}
