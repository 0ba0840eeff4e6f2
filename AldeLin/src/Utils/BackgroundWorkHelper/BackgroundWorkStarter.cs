using AldeLin.Model.Configuration;
using System;

namespace AldeLin.Utils.BackgroundWorkHelper
{
	public class BackgroundWorkStarter
	{
		static object _WorkHelperLock = new object();
		private static IIsInProgress _WorkHelper;

		/// <summary>
		/// The local isInProgress is really true when the job was started; false means another job
		/// is still running, and the new one is dropped with only a log entry.
		/// </summary>
		public static void StartWithRet<T>(IProgressView progressView, Func<IProgressView, T> workToDo, Action<Exception, T> workDone) where T : class
		{
			bool isInProgress = Start(() =>
			{
				var workHelper = new BackgroundWorkHelper<T>(progressView);
				workHelper.DoWorkWithRet(workToDo, workDone);
				return workHelper;
			});

			if (!isInProgress)
			{
				Trace.LogError("Thread already started!!!");
			}
		}

		public static void Start(IProgressView progressView, Action<IProgressView> workToDo, Action<Exception> workDone)
		{
			bool isInProgress = Start(() =>
			{
				var workHelper = new BackgroundWorkHelper<object>(progressView);
				workHelper.DoWork(workToDo, workDone);
				return workHelper;
			});
			
			if (!isInProgress)
			{
				Trace.LogError("Thread already started!!!");
			}
		}

		/// <summary>
		/// Checking and starting happen under one lock, so two callers cannot both start a job. The
		/// job's thread is started while the lock is held.
		/// </summary>
		private static bool Start(Func<IIsInProgress> startFunc)
		{
			lock (_WorkHelperLock)
			{
				if (IsInProgress) return false;

				_WorkHelper = startFunc();
			}
			return true;
		}
		
		/// <summary>
		/// True only while the most recently started helper reports work in progress; before any
		/// start it is false.
		/// </summary>
		public static bool IsInProgress
		{
			get
			{
				lock (_WorkHelperLock)
				{
					if (_WorkHelper == null) return false;

					return _WorkHelper.IsInProgress;
				}
			}
		}
	}
}
