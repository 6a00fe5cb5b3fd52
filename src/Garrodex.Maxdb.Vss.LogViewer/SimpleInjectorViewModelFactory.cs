/*
 * Creates view models through the container's IViewModelAccessor for the requested type, so either
 * a custom accessor or the default one decides which instance is returned.
 */
using Garrodex.MVVM;
using SimpleInjector;

namespace Garrodex.Maxdb.Vss.LogViewer
{
    internal class SimpleInjectorViewModelFactory : IViewModelFactory
    {
        private readonly Container _container;

        public SimpleInjectorViewModelFactory(Container container)
        {
            _container = container;
        }

        public TVm CreateViewModel<TVm>()
            where TVm : class, IViewModel
        {
            return _container.GetInstance<IViewModelAccessor<TVm>>().Current;
        }
    }
}
