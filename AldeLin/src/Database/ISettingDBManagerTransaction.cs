namespace AldeLin.Database
{
    /// <summary>
    /// Setting manager that can share a database transaction with the other managers.
    /// </summary>
    public interface ISettingDBManagerTransaction<T> : ITransactionDBManager<T>, ISettingDBManager
        where T : class
    {
    }
}
