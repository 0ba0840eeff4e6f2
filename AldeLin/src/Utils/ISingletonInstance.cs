namespace AldeLin.Utils
{
    /// <summary>
    /// Interface that will provide singelton pattern for each class that will unclude it.
    /// </summary>
    /// <typeparam name="T">Type of the class that will implement this interface.</typeparam>
    public interface ISingletonInstance<T>
    {
        /// <summary>
        /// The setter is public, so any caller can replace the shared instance.
        /// </summary>
        T Instance
        {
            get;
            set;
        }
    }
}
