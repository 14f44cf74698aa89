// Stand-in for Ninject: unserved for net48 here.
namespace Ninject.Activation
{
    public interface IContext
    {
        IKernel Kernel { get; }
    }
}
