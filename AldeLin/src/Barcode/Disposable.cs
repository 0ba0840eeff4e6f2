using System;

namespace AldeLin.Barcode
{
  /// <summary>
  /// Implementation of the IDisposable interface which enables derived classes to easily
  /// define a Dispose process according to the guidelines in the reference.
  /// </summary>
  public class Disposable : IDisposable
  {
    #region IDisposable Members

    /// <summary>
    /// Flag the derived classes can use to detect whether they are already disposed.
    /// </summary>
    protected bool m_bDisposed;

    /// <summary>
    /// Standard Dispose method of the IDisposable interface as specified in the reference.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      // Set disposed flag to true, so derived objects will not try to access
      // managed objects anymore.
      m_bDisposed = true;
    }

    /// <summary>
    /// Standard Dispose method of the IDisposable interface as specified in the reference.
    /// </summary>
    public void Dispose()
    {
      // Derived overrides must call the base method, or m_bDisposed stays false.
      Dispose( true );

      // Unregister object for finalization.
      GC.SuppressFinalize( this );
    }

    /// <summary>
    /// Runs only when Dispose was never called, and passes false so managed objects are left alone.
    /// </summary>
    ~Disposable()
    {
      Dispose(false);
    }
		#endregion
  }
}
