using Ninject;
using Ninject.Modules;

namespace Plugin.EvbeNor.App.DependencyInjection.Controllers
{
    /// <summary> Управляет ядром Ninject и загруженным в него модулем.</summary>
    public class NinjectController
    {
        private readonly object _lock = new object();
        private NinjectModule _module;
        private IKernel _kernel;

        public NinjectController(NinjectModule module)
        {
            SetModule(module);
        }

        public IKernel Kernel
        {
            get
            {
                lock (_lock)
                {
                    return _kernel;
                }
            }
        }

        /// <summary> Пересоздает ядро с текущим модулем: все синглтоны создаются заново.</summary>
        public void ResetModule()
        {
            SetModule(_module);
        }

        /// <summary> Заменяет модуль, освобождая прежнее ядро.</summary>
        public void SetModule(NinjectModule module)
        {
            lock (_lock)
            {
                _kernel?.Dispose();
                _module = module;
                _kernel = new StandardKernel(module);
            }
        }
    }
}
