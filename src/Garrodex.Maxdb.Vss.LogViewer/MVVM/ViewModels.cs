namespace Garrodex.MVVM
{
    /// <summary>
    /// Marks a view model.
    /// </summary>
    public interface IViewModel
    {
    }

    /// <summary>
    /// Run by the container once the object is built (not while it verifies).
    /// </summary>
    public interface IInitializable
    {
        void Initialize();
    }

    public interface IViewModelFactory
    {
        TVm CreateViewModel<TVm>() where TVm : class, IViewModel;
    }

    /// <summary>
    /// Gives the view model instance to use for T.
    /// </summary>
    public interface IViewModelAccessor<T>
    {
        T Current { get; }
    }
}

namespace Garrodex.MVVM.Accessors
{
    public abstract class ViewModelAccessorBase<T> : IViewModelAccessor<T>
    {
        public T Current { get; protected set; }
    }

    /// <summary>
    /// Hands out the one instance it was given.
    /// </summary>
    public class DefaultViewModelAccessor<T> : ViewModelAccessorBase<T>
    {
        public DefaultViewModelAccessor(T viewModel)
        {
            Current = viewModel;
        }
    }
}
