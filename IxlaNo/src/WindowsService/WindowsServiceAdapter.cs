/*
 * Runs an IService under the Windows service control manager. It starts the service on a
 * background task that keeps retrying until the start succeeds or the service is stopped. A single
 * cancellation source links OnStop to that retry loop. Start, stop and retry events go to the
 * system log under the package key that WindowsServiceHost stores in the AppDomain.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using IxlaNo.Logging;

namespace IxlaNo.WindowsService
{
    public class WindowsServiceAdapter : ServiceBase
    {
        private readonly IService _service;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Random _random = new Random();

        public WindowsServiceAdapter(IService service)
        {
            _service = service;
        }

        protected override void OnStart(string[] args)
        {
            // Must return within 30 seconds or the Windows Service Manager will throw this exception:
            //
            // Error 1053: The service did not respond to the start or control request in a timely fashion
            //
            // That is why we call _service.Start() inside a task rather than directly in the method.
            //
            Task.Run(() =>
                {
                    // Starting from DateTime.MinValue ensures the first failure is logged. Later
                    // failures are logged only when more than 10 minutes have passed since the
                    // last logged one.
                    var errorLogTimestamp = DateTime.MinValue;

                    while (!_cts.IsCancellationRequested)
                    {
                        try
                        {
                            _service.Start();
                            LogServiceStart();
                            break;
                        }
                        catch (Exception error)
                        {
                            try
                            {
                                // The failed instance is disposed and any error from that disposal
                                // is ignored; the same instance is started again on the next pass.
                                _service.Dispose();
                            }
                            catch
                            {
                            }

                            if (DateTime.UtcNow > errorLogTimestamp.AddMinutes(10)) // only log once every 10 minutes
                            {
                                SystemLog.LogException(error);
                                LogRetry();
                                errorLogTimestamp = DateTime.UtcNow;
                            }

                            try
                            {
                                // Random.Next(10) yields 0 to 9, so the delay is 10 to 19 seconds,
                                // and cancelling the token ends the delay early.
                                Task.Delay(TimeSpan.FromSeconds(10 + _random.Next(10)), _cts.Token).Wait(); // wait 10 - 20 seconds
                            }
                            catch (AggregateException) // Wait() wraps the TaskCanceledException of a stop during the delay
                            {
                                break;
                            }
                        }
                    }
                },
                _cts.Token);
        }

        protected override void OnStop()
        {
            try
            {
                // Cancellation comes first so the retry loop stops making new attempts; a Start
                // that is already in progress is not interrupted.
                _cts.Cancel();
                _service.Dispose();
                LogServiceStop();
            }
            catch (Exception error)
            {
                // Stop failures are only logged, so OnStop itself does not throw.
                SystemLog.LogException(error);
            }
        }

        private void LogServiceStart()
        {
            // When the host could not set PackageKey, the value is null and the message begins
            // with an empty name.
            var packageKey = AppDomain.CurrentDomain.GetData("PackageKey") as string;
            SystemLog.Write(string.Format("{0} started successfully", packageKey));
        }

        private void LogServiceStop()
        {
            var packageKey = AppDomain.CurrentDomain.GetData("PackageKey") as string;
            SystemLog.Write(string.Format("{0} stopped successfully", packageKey));
        }

        private void LogRetry()
        {
            var packageKey = AppDomain.CurrentDomain.GetData("PackageKey") as string;
            SystemLog.Write(System.Diagnostics.EventLogEntryType.Error, string.Format("{0} failed to start. Will retry automatically.", packageKey));
        }
    }
}
