// Stand-in for Ninject: unserved for net48 here.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Ninject.Activation;

namespace Ninject
{
    internal abstract class Binding : IDisposable
    {
        private object _instance;
        private bool _created;

        protected Binding(Type service) => Service = service;

        public Type Service { get; }
        protected Func<IContext, object> Factory { get; set; }
        protected bool Owned { get; set; }
        protected bool Singleton { get; set; }

        public object Resolve(IContext context)
        {
            if (!Singleton)
                return Factory(context);
            lock (this)
            {
                if (!_created)
                {
                    _instance = Factory(context);
                    _created = true;
                }
                return _instance;
            }
        }

        protected static object Create(Type type, IContext context)
        {
            // Always takes the constructor with the most parameters, unlike Ninject, which prefers
            // one marked [Inject] and skips constructors whose parameters it cannot resolve.
            var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            try
            {
                return ctor.Invoke(ctor.GetParameters().Select(p => context.Kernel.Get(p.ParameterType)).ToArray());
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public void Dispose()
        {
            if (Owned && _created)
                (_instance as IDisposable)?.Dispose();
        }
    }
}
