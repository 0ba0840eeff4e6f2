namespace AldeLin.Database
{
    /// <summary>
    /// User info manager that can share a database transaction with the other managers.
    /// </summary>
    public interface IUserInfoDBManagerTransaction<T> : ITransactionDBManager<T>, IUserInfoDBManager
        where T : class
    {
    }
}
