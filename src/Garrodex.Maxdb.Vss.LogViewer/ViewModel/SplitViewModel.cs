using Garrodex.MVVM;
using GalaSoft.MvvmLight;

namespace Garrodex.Maxdb.Vss.LogViewer.ViewModel
{
    /// <summary>
    /// Two views side by side; the derived types say in which direction.
    /// </summary>
    public class SplitViewModel : ViewModelBase, IContentView
    {
        private IViewModel _first;
        private IViewModel _second;

        public IViewModel First
        {
            get => _first;
            private set => Set(ref _first, value);
        }

        public IViewModel Second
        {
            get => _second;
            private set => Set(ref _second, value);
        }

        public void SetViews(IViewModelAccessor<IViewModel> first, IViewModelAccessor<IViewModel> second)
        {
            First = first.Current;
            Second = second.Current;
        }
    }

    /// <summary>
    /// First above second.
    /// </summary>
    public class VerticalSplitViewModel : SplitViewModel
    {
    }

    /// <summary>
    /// First left of second.
    /// </summary>
    public class HorizontalSplitViewModel : SplitViewModel
    {
    }
}
