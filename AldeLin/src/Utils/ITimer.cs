/*
 * One-shot timer contract: Start takes the callback and a due time, and Stop and Destroy follow.
 */
using System;
namespace AldeLin.Utils
{
    public interface ITimer
    {
        void Start (Action expiredFunc, int dueTime);
        void Stop ();
        void Destroy ();
    }
}
