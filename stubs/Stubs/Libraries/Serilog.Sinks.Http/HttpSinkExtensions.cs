// Stand-in for Serilog.Sinks.Http: unserved for net48 here.
using Serilog.Configuration;
using Serilog.Sinks.Http;

namespace Serilog
{
    public static class HttpSinkExtensions
    {
        public static LoggerConfiguration Http(this LoggerSinkConfiguration sinkConfiguration, string requestUri, long? queueLimitBytes) =>
            sinkConfiguration.Sink(new HttpSink(requestUri, queueLimitBytes));
    }
}
