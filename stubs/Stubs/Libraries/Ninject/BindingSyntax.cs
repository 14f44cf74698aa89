// Stand-in for Ninject: unserved for net48 here.
using System;
using Ninject.Activation;

namespace Ninject.Syntax
{
    public interface IBindingToSyntax<T>
    {
        IBindingInSyntax<T> To<TImpl>() where TImpl : T;
        IBindingInSyntax<T> ToConstant(T value);
        IBindingInSyntax<T> ToMethod(Func<IContext, T> method);
    }

    public interface IBindingInSyntax<T>
    {
        /// <summary>
        /// Ninject's InSingletonScope returns syntax for further chaining; here it returns void.
        /// </summary>
        void InSingletonScope();
    }
}
