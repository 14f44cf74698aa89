// Stand-in for Ninject: unserved for net48 here.
using System;
using Ninject.Syntax;

namespace Ninject
{
    public interface IKernel : IDisposable
    {
        IBindingToSyntax<T> Bind<T>();
        T Get<T>();
        object Get(Type type);
    }
}
