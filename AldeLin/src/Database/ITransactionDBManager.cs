/*
 * Declares a disposable manager with a settable transaction of type T; both generic managers shown
 * extend it.
 */
using System;

namespace AldeLin.Database
{
    public interface ITransactionDBManager<T>: IDisposable
    {
        T Transaction { get; set; }     
    }

}
