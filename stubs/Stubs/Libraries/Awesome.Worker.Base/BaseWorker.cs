// Stand-in for Awesome.Worker.Base: unserved for net48 here.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly string _name;
        private readonly Timer _timer;
        private int _running;
        private volatile bool _disposed;

        protected BaseWorker(string name, TimeSpan interval, bool isRun, ILogger logger)
        {
            _name = name;
            Logger = logger;
            if (isRun)
                Run();
            _timer = new Timer(_ => Run(), null, interval, interval);
        }

        protected ILogger Logger { get; }

        public abstract void Elapsed();

        private void Run()
        {
            if (_disposed || Interlocked.Exchange(ref _running, 1) == 1)
                return;
            try
            {
                Elapsed();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Воркер {WorkerName} завершился с ошибкой: {ErrorMessage}", _name, e.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _timer.Dispose();
        }
    }
}
