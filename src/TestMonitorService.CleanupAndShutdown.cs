/*
 * Runs a background loop that periodically marks test results and steps left in Running as
 * TimedOut, and stops and disposes the service. The loop sleeps on a semaphore for the cleanup
 * interval and exits once its cancellation source is triggered. Each wake-up performs cleanup only
 * when a positive timeout is set and more than that many minutes have passed since the last
 * cleanup. Dispose cancels the loop, waits for the thread to finish, and only then releases the
 * resources it shares.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TestMonitor.Model;

namespace NationalInstruments.Skyline.TestMonitor
{
	public partial class TestMonitorService : ManagedServiceBase
	{
		public static readonly string DefaultMongoUser = "nitestmonitor";
		public static readonly string DefaultMongoPassword = "<mongo-password>";
		public static readonly string DefaultMongoDatabase = "nitestmonitor";

		private void CleanupThread()
		{
			while (!_cleanupThreadCancellation.IsCancellationRequested)
			{
				try
				{
					// Waits up to the interval unless the semaphore is released first; a cancelled
					// token throws OperationCanceledException, which ends the thread.
					_cleanupThreadShutdownSemaphore.Wait(CleanupIntervalMilliseconds, _cleanupThreadCancellation.Token);
				}
				catch (OperationCanceledException)
				{
					return;
				}

				// The wait can return normally while cancellation is requested, so this second
				// check stops the loop before it touches the database.
				if (_cleanupThreadCancellation.IsCancellationRequested)
				{
					return;
				}

				try
				{
					// A timeout of zero or less disables cleanup entirely, and a timeout of 30
					// with a shorter interval still cleans at most once every 30 minutes.
					if(CleanupTimeoutMinutes > 0 && (DateTime.UtcNow - _lastCleanupTime).TotalMinutes > CleanupTimeoutMinutes)
					{
						// The time is recorded before the updates, so a failed update waits a full
						// timeout period before it is tried again.
						_lastCleanupTime = DateTime.UtcNow;

						// Only results and steps still Running and not updated within the
						// timeout match. With a 30-minute timeout, one last updated 31 minutes
						// ago is marked.
						var markResultsAsTimedOutFilter = Builders<ResultModel>.Filter.Where(r =>
						r.Status.StatusType == SkylineMessageLibrary.TestMonitorMessages.StatusType.Running &&
						r.UpdatedAt < DateTime.UtcNow.AddMinutes(-CleanupTimeoutMinutes));
						var markResultsAsTimedOutUpdate = Builders<ResultModel>.Update
							.Set(r => r.Status.StatusType, SkylineMessageLibrary.TestMonitorMessages.StatusType.TimedOut)
							.Set(r => r.Status.StatusName, "Timed Out")
							.Set(r => r.UpdatedAt, DateTime.UtcNow);

						// Errors are logged rather than thrown, so a failure on results does not
						// skip the steps update or end the loop.
						var error = _mongoHelper.UpdateMany(markResultsAsTimedOutFilter, markResultsAsTimedOutUpdate, out var updateResult);

						if (error != null)
						{
							TraceLogger.Error($"Database error while performing cleanup of test results which have timed out.  Error Name: {error.Name}, Error Info: {error.Info}");
						}

						var markStepsAsTimedOutFilter = Builders<StepModel>.Filter.Where(r =>
						r.Status.StatusType == SkylineMessageLibrary.TestMonitorMessages.StatusType.Running &&
						r.UpdatedAt < DateTime.UtcNow.AddMinutes(-CleanupTimeoutMinutes));
						var markStepsAsTimedOutUpdate = Builders<StepModel>.Update
							.Set(r => r.Status.StatusType, SkylineMessageLibrary.TestMonitorMessages.StatusType.TimedOut)
							.Set(r => r.Status.StatusName, "Timed Out")
							.Set(r => r.UpdatedAt, DateTime.UtcNow);

						error = _mongoHelper.UpdateMany(markStepsAsTimedOutFilter, markStepsAsTimedOutUpdate, out updateResult);

						if (error != null)
						{
							TraceLogger.Error($"Database error while performing cleanup of test steps which have timed out.  Error Name: {error.Name}, Error Info: {error.Info}");
						}
					}
				}
				catch (OperationCanceledException)
				{
					return;
				}
			}
		}
		protected override void Shutdown()
		{
			if (_httpCommunicator != null)
			{
				CurrentState = ServiceState.Stopping;
				_httpCommunicator.Shutdown();
			}
			base.Shutdown();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && !_disposed)
			{
				// Cancelling first makes the pending wait throw, so the Join below can return.
				_cleanupThreadCancellation.Cancel();

				// A thread that was never started cannot be joined.
				if (_threadsStarted)
				{
					_cleanupThread.Join();
				}

				// These are disposed only after the thread has exited, so the loop never uses a
				// disposed semaphore or token.
				_cleanupThreadCancellation.Dispose();
				_cleanupThreadShutdownSemaphore.Dispose();
				_predefinedTemplateLoader.Dispose();
				_predefinedAddressGroupLoader.Dispose();
				_httpCommunicator.Dispose();
				// Setting this flag makes a repeated Dispose skip straight to the base call.
				_disposed = true;
			}
			base.Dispose(disposing);
		}
	}
}
