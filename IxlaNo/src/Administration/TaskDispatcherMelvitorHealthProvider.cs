/*
 * Tracks task dispatch health from dispatcher events and serves it as a MelvitorHealth. A success
 * resets the report to Healthy. The first failure after that records the exception, marks
 * NonCriticalError and writes the text to SystemLog. Later failures are ignored until the next
 * success; Text stays null until the first event.
 */
using System;
using IxlaNo.Logging;

namespace IxlaNo.Administration
{
	public class TaskDispatcherMelvitorHealthProvider
		: IMelvitorHealthProvider
	{
		private Exception _taskDispatchException;
		private readonly object _lockObject = new object();
		private readonly MelvitorHealth _health = new MelvitorHealth();

		public TaskDispatcherMelvitorHealthProvider()
		{
			_health.Status = MelvitorHealthStatus.Healthy;
		}

		public void TaskDispatchSucceeded()
		{
			lock( _lockObject )
			{
				_taskDispatchException = null;
				_health.Text = "No problems were reported by the service.";
				_health.Status = MelvitorHealthStatus.Healthy;
			}
		}

		public void TaskDispatchFailed( Exception exception )
		{
			if( _taskDispatchException == null )
			{
				lock( _lockObject )
				{
					_taskDispatchException = exception;
					_health.Text = "An exception was thrown by the task dispatch subsystem: " + Environment.NewLine + _taskDispatchException;
					_health.Status = MelvitorHealthStatus.NonCriticalError;

					SystemLog.Error( _health.Text );
				}
			}
		}

		/// <summary>
		/// Returns the shared instance itself, so callers see later updates rather than a snapshot.
		/// </summary>
		public MelvitorHealth GetMelvitorHealth()
		{
			return _health;
		}
	}
}
