/*
 * Creates a signature at a path, returning a bool and calling back once saved.
 */
using System;

namespace AldeLin.Card.Signature
{
    public interface ISignatureHandler
    {
        bool CreateSignature(string path, Action savedCallback);       
    }
}
