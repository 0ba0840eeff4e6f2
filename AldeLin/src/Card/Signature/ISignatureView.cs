/*
 * Signature view that saves to a path with a completion callback and can be re-shown.
 */
using System;

namespace AldeLin.Card.Signature
{
    public interface ISignatureView : IViewBase
    {
        void SaveSignature(string path, Action savedCallback);
        void OnReShow();
    }
}
