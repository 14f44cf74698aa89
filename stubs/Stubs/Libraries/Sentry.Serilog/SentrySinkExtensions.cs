// Stand-in for Sentry.Serilog: unserved for net48 here.
using System;
using Sentry.Serilog;
using Serilog.Configuration;

namespace Serilog
{
    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration, Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure(options);
            return sinkConfiguration.Sink(new SentrySink(options));
        }
    }
}
