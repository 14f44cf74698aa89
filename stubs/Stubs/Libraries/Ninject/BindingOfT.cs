// Stand-in for Ninject: unserved for net48 here.
using Ninject.Syntax;

namespace Ninject
{
    internal class Binding<T> : Binding, IBindingToSyntax<T>, IBindingInSyntax<T>
    {
        public Binding() : base(typeof(T)) { }

        public IBindingInSyntax<T> To<TImpl>() where TImpl : T
        {
            Factory = c => Create(typeof(TImpl), c);
            Owned = true;
            return this;
        }

        public IBindingInSyntax<T> ToConstant(T value)
        {
            Factory = c => value;
            return this;
        }

        public IBindingInSyntax<T> ToMethod(System.Func<Activation.IContext, T> method)
        {
            Factory = c => method(c);
            Owned = true;
            return this;
        }

        public void InSingletonScope() => Singleton = true;
    }
}
