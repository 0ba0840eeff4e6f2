namespace AldeLin.ViewModelController
{
    /// <summary>
    /// Marks view that support Destroy operation.
    /// Destroy operation is used to release all references to this object and to make it available for
    /// garbage collector. Destroy operation is called on all pages when user is loged out together with
    /// navigation model. 
    /// </summary>
    public interface IDestroyablePage
    {
        /// <summary>
        /// Must drop references held by the page so it can be collected after logout.
        /// </summary>
        void Destroy();
    }
}
