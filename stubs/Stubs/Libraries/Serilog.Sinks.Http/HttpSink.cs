// Stand-in for Serilog.Sinks.Http: unserved for net48 here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Serilog.Sinks.Http
{
    public class HttpSink : ILogEventSink, IDisposable
    {
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        private readonly JsonFormatter _formatter = new JsonFormatter(renderMessage: true);
        private readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string _requestUri;
        private readonly long? _queueLimitBytes;
        private long _queuedBytes;
        private volatile bool _disposed;

        public HttpSink(string requestUri, long? queueLimitBytes)
        {
            _requestUri = requestUri;
            _queueLimitBytes = queueLimitBytes;
            Task.Run(Loop);
        }

        public void Emit(LogEvent logEvent)
        {
            var writer = new StringWriter();
            _formatter.Format(logEvent, writer);
            var json = writer.ToString().Trim();
            var size = Encoding.UTF8.GetByteCount(json);
            if (Interlocked.Add(ref _queuedBytes, size) > _queueLimitBytes)
            {
                Interlocked.Add(ref _queuedBytes, -size);
                return;
            }
            _queue.Enqueue(json);
        }

        private async Task Loop()
        {
            while (!_disposed)
            {
                await Task.Delay(2000);
                var batch = new List<string>();
                while (batch.Count < 1000 && _queue.TryDequeue(out var json))
                {
                    batch.Add(json);
                    Interlocked.Add(ref _queuedBytes, -Encoding.UTF8.GetByteCount(json));
                }
                if (batch.Count == 0)
                    continue;
                // Serilog.Sinks.Http keeps a failed batch and retries it with growing delays; this
                // stub makes only one attempt.
                try
                {
                    var content = new StringContent("[" + string.Join(",", batch) + "]", Encoding.UTF8, "application/json");
                    (await _client.PostAsync(_requestUri, content)).Dispose();
                }
                catch
                {
                    // Сборщик логов недоступен: пачка отбрасывается, плагин работает дальше.
                }
            }
        }

        /// <summary>
        /// Only stops the loop, so queued events are never sent, whereas Serilog.Sinks.Http can
        /// flush its buffer on close.
        /// </summary>
        public void Dispose() => _disposed = true;
    }
}
