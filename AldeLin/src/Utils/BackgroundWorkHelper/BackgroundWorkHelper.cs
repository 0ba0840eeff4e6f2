/*
 * Runs one job on a platform thread while a progress view is shown, then passes the result or
 * exception to a completion callback through the view's InvokeFinished. There are two call forms,
 * with or without a return value. The worker clears the in-progress flag before handing off, and
 * the completion step turns user idle detection back on. BackgroundWorkStarter uses IsInProgress
 * to allow one job at a time.
 */
using System;
using System.Diagnostics;

namespace AldeLin.Utils.BackgroundWorkHelper
{
	public class BackgroundWorkHelper<RETURN_TYPE> : IIsInProgress where RETURN_TYPE : class
	{
		private Action<IProgressView> _WorkToDo;
		private Action<Exception> _WorkDone;
		private Func<IProgressView, RETURN_TYPE> _WorkToDoWithRet;
		private Action<Exception, RETURN_TYPE> _WorkDoneWithRet;

		private IProgressView _ProgressView;

		private bool _InProgress;
		private object _InProgressLock = new object();

		public BackgroundWorkHelper(IProgressView progressView)
		{
			_ProgressView = progressView;
		}

		/// <summary>
		/// Marks the helper as busy, shows progress and turns user idle detection off before the
		/// thread starts, so IsInProgress is already true when this returns.
		/// </summary>
		public void DoWorkWithRet(Func<IProgressView, RETURN_TYPE> workToDo, Action<Exception, RETURN_TYPE> workDone)
		{
			lock (_InProgressLock)
				_InProgress = true;

			_WorkToDoWithRet = workToDo;
			_WorkDoneWithRet = workDone;
			_ProgressView.IsProgressVisible = true;
			MNPlatform.Inst.SetUserIdleDetectionMode(false);

			MNPlatform.Inst.StartThread(new Action(()=>ThreadFunction()));
		}
		public void DoWork(Action<IProgressView> workToDo, Action<Exception> workDone)
		{
			lock (_InProgressLock)
				_InProgress = true;

			_WorkToDo = workToDo;
			_WorkDone = workDone;
			_ProgressView.IsProgressVisible = true;
			MNPlatform.Inst.SetUserIdleDetectionMode(false);

			MNPlatform.Inst.StartThread(new Action(()=>ThreadFunction()));
		}

		/// <summary>
		/// Runs on the worker thread. The no-return work is chosen if it is set; otherwise the work
		/// with a return value runs. An exception is logged and sent to the completion step in
		/// place of a result.
		/// </summary>
		public void ThreadFunction()
		{
			Exception exception = null;
			RETURN_TYPE res = default(RETURN_TYPE);
			try
			{
				if (_WorkToDo != null)
					_WorkToDo(_ProgressView);
				else
					res = _WorkToDoWithRet(_ProgressView);
			}
			catch (Exception ex)
			{
				Trace.LogError(ex);
				exception = ex;
			}
			finally
			{
				_WorkToDo = null;
				_WorkToDoWithRet = null;

			}
			
			// Progress is hidden and the busy flag cleared before the completion is dispatched, so
			// a new job can start while the callback is pending.
			_ProgressView.IsProgressVisible = false;
			lock (_InProgressLock)
				_InProgress = false;

			try
			{
				// With the return form, a successful result is sent as an object and cast back in
				// OnWorkDone; for example, a null result arrives as null, which the casts allow
				// because RETURN_TYPE is a class.
				if (exception != null)
					_ProgressView.InvokeFinished(OnWorkDone, exception);
				else if (_WorkDoneWithRet != null)
					_ProgressView.InvokeFinished(OnWorkDone, res as object);
				else
					_ProgressView.InvokeFinished(OnWorkDone, null);
			}
			catch (Exception ex)
			{
				Trace.LogError(ex);
			}
			finally
			{
				lock (_InProgressLock)
					_InProgress = false;
				// Dropping the view makes each instance serve a single job.
				_ProgressView = null;
			}
		}

		/// <summary>
		/// Runs through InvokeFinished. An Exception payload takes the error path: a callback with
		/// a return value gets (ex, null), and one without gets (ex).
		/// </summary>
		private void OnWorkDone(object obj)
		{
			try
			{
				MNPlatform.Inst.SetUserIdleDetectionMode(true);
				if (obj is Exception)
				{
					if (_WorkDoneWithRet != null)
						_WorkDoneWithRet((Exception)obj, default(RETURN_TYPE));
					else
						_WorkDone((Exception)obj);
				}
				else
				{
					if (_WorkDoneWithRet != null)
						_WorkDoneWithRet(null, (RETURN_TYPE)obj);
					else
						_WorkDone(null);
				}
			}
			finally
			{
				_WorkDoneWithRet = null;
				_WorkDone = null;
			}
		}

		public bool IsInProgress
		{
			get
			{
				lock (_InProgressLock)
					return _InProgress;
			}
		}
	}
}
