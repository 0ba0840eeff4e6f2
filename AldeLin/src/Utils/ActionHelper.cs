/*
 * Helpers that call a delegate only if it is non-null, and run a function on a platform thread
 * while recording its result or exception in a lock-guarded parameter object. A waiter blocks on
 * that object's ReadyEvent and then reads Result or Ex.
 */
using System;

namespace AldeLin.Utils
{
    public static class ActionHelper
    {
		public static void Call(Action action)
		{
			if (action != null)
				action();
		}

		public static void Call<T>(Action<T> action, T param)
		{
			if (action != null)
				action(param);
		}

		/// <summary>
		/// Returns at once; the caller should wait on parameters.ReadyEvent. If func throws, the
		/// error is logged and stored in Ex, and Result keeps its default.
		/// </summary>
		public static void CallInThread<T>(Func<T> func, ActionThreadParameters<T> parameters)
		{
			MNPlatform.Inst.StartThread(new Action(
				() =>
				{
					try
					{
						parameters.Result = func();
					}
					catch (Exception ex)
					{
						Trace.LogError(ex);
						parameters.Ex = ex;
					}
					// Set in both the success and failure paths, so a waiter on ReadyEvent is
					// always released.
					parameters.IsFinished = true;
					parameters.ReadyEvent.Set();
				}
				));			
		}		
    }

	public class ActionThreadParameters<T>
	{
		private Exception _Ex;
		private bool _IsFinished;
		private T _Result;

		public System.Threading.ManualResetEvent ReadyEvent { get; private set; }
		/// <summary>
		/// One lock guards all three values, so each read or write is atomic; the values are not
		/// read together as a set.
		/// </summary>
		private object _Lock = new object();

		public Exception Ex
		{
			get { lock (_Lock) return _Ex; }
			set { lock (_Lock) _Ex = value; }
		}

		public bool IsFinished
		{
			get { lock (_Lock) return _IsFinished; }
			set { lock (_Lock) _IsFinished = value; }
		}

		public T Result
		{
			get { lock (_Lock) return _Result; }
			set { lock (_Lock) _Result = value; }
		}

		public ActionThreadParameters()
		{
			ReadyEvent = new System.Threading.ManualResetEvent(false);
		}
	}
}
