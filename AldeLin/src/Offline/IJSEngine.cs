/*
 * Declares a script engine that runs script text and calls a named global function, returning a
 * string.
 */
namespace AldeLin.Offline
{
    public interface IJSEngine
    {
        void Execute(string script);

        string CallGlobalFunction(string functionName);
    }
}
