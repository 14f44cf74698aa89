// Stand-in for Ninject: unserved for net48 here.
using System;
using System.Collections.Generic;
using System.Linq;
using Ninject.Activation;
using Ninject.Modules;
using Ninject.Syntax;

namespace Ninject
{
    public class StandardKernel : IKernel, IContext
    {
        private readonly List<Binding> _bindings = new List<Binding>();

        public StandardKernel(params INinjectModule[] modules)
        {
            foreach (var module in modules)
                module.OnLoad(this);
        }

        public IKernel Kernel => this;

        public IBindingToSyntax<T> Bind<T>()
        {
            var binding = new Binding<T>();
            lock (_bindings)
                _bindings.Add(binding);
            return binding;
        }

        public T Get<T>() => (T)Get(typeof(T));

        public object Get(Type type)
        {
            Binding[] found;
            lock (_bindings)
                found = _bindings.Where(b => b.Service == type).ToArray();
            // A type with no binding throws here even when it is a concrete class, unlike Ninject,
            // which binds such a class to itself and creates it.
            if (found.Length != 1)
                throw new ActivationException($"Error activating {type.Name}: {(found.Length == 0 ? "no" : "more than one")} matching binding.");
            return found[0].Resolve(this);
        }

        public void Dispose()
        {
            Binding[] all;
            lock (_bindings)
            {
                all = _bindings.ToArray();
                _bindings.Clear();
            }
            foreach (var binding in all)
                binding.Dispose();
        }
    }
}
