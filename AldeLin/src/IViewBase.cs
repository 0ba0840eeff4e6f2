/*
 * Base view contract: a key-event callback, direct key handling, UI readiness and Destroy.
 */
using System;
using AldeLin.Common.ViewModelController;

namespace AldeLin
{
    public interface IViewBase
    {
        void SetOnKeyEventOccured(Func<MNKeyEventData, bool> onKeyEventOccured);
        bool HandleKeyEvent(MNKeyEventData keyEventData);
        bool IsUIReady { get;}
        void Destroy();
    }
}
