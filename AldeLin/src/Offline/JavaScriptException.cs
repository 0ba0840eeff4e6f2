/*
 * Carries a script failure message together with the round count at which execution stopped.
 */
using System;

namespace AldeLin.Offline
{
    public class JavaScriptException : Exception
    {
        public int ExecutionRoundCount { get; private set; }

        public JavaScriptException(string message, int executionRoundCount)
            : base(message)
        {
            ExecutionRoundCount = executionRoundCount;
        }
    }
}
