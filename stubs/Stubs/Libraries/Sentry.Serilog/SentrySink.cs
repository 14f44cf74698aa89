// Stand-in for Sentry.Serilog: unserved for net48 here.
using System;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public class SentrySink : ILogEventSink, IDisposable
    {
        private readonly SentrySerilogOptions _options;
        private readonly IDisposable _sdk;

        public SentrySink(SentrySerilogOptions options)
        {
            _options = options;
            _sdk = SentrySdk.Init(options);
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            var level = Math.Max(0, (int)logEvent.Level - 1);
            if (logEvent.Level >= _options.MinimumEventLevel)
                SentrySdk.CaptureEvent(new SentryEvent(logEvent.Exception)
                {
                    Message = new SentryMessage { Message = logEvent.MessageTemplate.Text, Formatted = message },
                    Level = (SentryLevel)level,
                    Logger = "Serilog"
                });
            if (logEvent.Level >= _options.MinimumBreadcrumbLevel)
                SentrySdk.AddBreadcrumb(message, "Serilog", level: (BreadcrumbLevel)(level - 1));
        }

        public void Dispose() => _sdk.Dispose();
    }
}
