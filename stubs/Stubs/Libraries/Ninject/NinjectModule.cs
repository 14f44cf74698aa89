// Stand-in for Ninject: unserved for net48 here.
using Ninject.Syntax;

namespace Ninject.Modules
{
    public interface INinjectModule
    {
        void OnLoad(IKernel kernel);
    }

    public abstract class NinjectModule : INinjectModule
    {
        public IKernel Kernel { get; private set; }

        public void OnLoad(IKernel kernel)
        {
            Kernel = kernel;
            Load();
        }

        public abstract void Load();

        /// <summary>
        /// Protected in this stub; in Ninject, Bind is public on the module.
        /// </summary>
        protected IBindingToSyntax<T> Bind<T>() => Kernel.Bind<T>();
    }
}
