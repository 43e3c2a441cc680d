/*
 * Creates view models by resolving them from a SimpleInjector container, so their lifetimes and
 * dependencies follow the container's registrations.
 */
using Dbosoft.MVVM;
using SimpleInjector;

namespace Pelsara.App.Framework
{
    internal class SimpleInjectorViewModelFactory : IViewModelFactory
    {
        private readonly Container _container;

        public SimpleInjectorViewModelFactory(Container container)
        {
            _container = container;
        }
        public TVm CreateViewModel<TVm>() where TVm : class, IViewModel
        {
            return _container.GetInstance<TVm>();
        }

        public IViewModel CreateViewModel(System.Type viewModelType)
        {
            // Unregistered or unresolvable types raise the container's exception; nothing is
            // caught here.
            return (_container.GetInstance(viewModelType) as IViewModel)!;
        }
    }
}
