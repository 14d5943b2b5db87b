using System;
using System.Diagnostics;

namespace IxlaNo.Tracing
{
    /// <summary>
    /// One trace source for the process. An activity gets its own Trace.CorrelationManager
    /// ActivityId, and its Start and Stop events go to the source's listeners.
    /// </summary>
    public static class Tracer
    {
        private static readonly TraceSource _source = new TraceSource("IxlaNo");

        public static TraceSource Source
        {
            get { return _source; }
        }

        /// <summary>
        /// Starts an activity that ends when the result is disposed; the previous ActivityId is
        /// then restored, so activities nest.
        /// </summary>
        public static IDisposable StartBoundedActivity(string name)
        {
            return new BoundedActivity(name);
        }

        private class BoundedActivity : IDisposable
        {
            private readonly string _name;
            private readonly Guid _previousActivityId;

            public BoundedActivity(string name)
            {
                _name = name;
                _previousActivityId = Trace.CorrelationManager.ActivityId;
                var activityId = Guid.NewGuid();
                // The transfer links the enclosing activity to this one in the trace.
                if (_previousActivityId != Guid.Empty)
                    _source.TraceTransfer(0, name, activityId);
                Trace.CorrelationManager.ActivityId = activityId;
                _source.TraceEvent(TraceEventType.Start, 0, name);
            }

            public void Dispose()
            {
                _source.TraceEvent(TraceEventType.Stop, 0, _name);
                if (_previousActivityId != Guid.Empty)
                    _source.TraceTransfer(0, _name, _previousActivityId);
                Trace.CorrelationManager.ActivityId = _previousActivityId;
            }
        }
    }
}
