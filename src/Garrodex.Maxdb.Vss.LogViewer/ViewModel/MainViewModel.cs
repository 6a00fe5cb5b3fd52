using Garrodex.MVVM;
using GalaSoft.MvvmLight;

namespace Garrodex.Maxdb.Vss.LogViewer.ViewModel
{
    /// <summary>
    /// The main window's content, as the content view selector chose it.
    /// </summary>
    public class MainViewModel : ViewModelBase, IViewModel
    {
        public MainViewModel(IViewModelAccessor<IContentView> contentView)
        {
            Content = contentView.Current;
        }

        public IContentView Content { get; }
    }
}
