/*
 * One-shot timer over System.Timers.Timer. Start stores the callback and restarts the countdown, a
 * tick disables the timer and runs the callback, and Destroy unhooks and drops both.
 */
using System;

namespace AldeLin.Utils
{
    public class MNTimer : ITimer
    {
        private global::System.Timers.Timer _IncreaseDecreaseTimer;
        private Action _ExpiredFunc;

        public void Start(Action expiredFunc, int dueTime)
        {
            _ExpiredFunc = expiredFunc;

            if (_IncreaseDecreaseTimer == null)
            {
                _IncreaseDecreaseTimer = new global::System.Timers.Timer();
                _IncreaseDecreaseTimer.Elapsed += OnTick;
                // The interval is set only when the timer is created, so a later Start with
                // another dueTime keeps the first interval until Destroy.
                _IncreaseDecreaseTimer.Interval = dueTime;
            }
            // Toggling Enabled off then on restarts the countdown from zero.
            _IncreaseDecreaseTimer.Enabled = false;
            _IncreaseDecreaseTimer.Enabled = true;
        }

        private void OnTick(object sender, EventArgs args)
        {
            _IncreaseDecreaseTimer.Enabled = false;
            // Runs on a thread-pool thread.
            _ExpiredFunc();
        }

        public void Stop()
        {
            if (_IncreaseDecreaseTimer == null) return;

            _IncreaseDecreaseTimer.Enabled = false;
        }

        public void Destroy()
        {
            if (_IncreaseDecreaseTimer != null)
            {
                _IncreaseDecreaseTimer.Enabled = false;
                _IncreaseDecreaseTimer.Elapsed -= OnTick;
                _IncreaseDecreaseTimer = null;
            }

            _ExpiredFunc = null;
        }

    }
}
