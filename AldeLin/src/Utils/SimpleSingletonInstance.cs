namespace AldeLin.Utils
{
    /// <summary>
    /// This class will typically be used with a singleton, since the singleton class is then the one responsible for preventing
    /// the class from being instantiated multiple times. It is then up to the singleton class to update this class accordingly.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SimpleSingletonInstance<T> : ISingletonInstance<T>
    {
        /// <summary>
        /// No logic of its own. The owning singleton sets this, and it stays default(T) until then.
        /// </summary>
        public T Instance
        {
            get;
            set;
        }

        public SimpleSingletonInstance()
        {
            
        }
    }
}
