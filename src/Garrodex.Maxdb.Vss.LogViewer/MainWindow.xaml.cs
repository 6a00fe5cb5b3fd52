/*
 * The container calls the constructor, which binds the window to the MainViewModel supplied by the
 * accessor.
 */
using Garrodex.Maxdb.Vss.LogViewer.ViewModel;
using Garrodex.MVVM;
using MahApps.Metro.Controls;

namespace Garrodex.Maxdb.Vss.LogViewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow(IViewModelAccessor<MainViewModel> viewModelAccessor)
        {
            InitializeComponent();
            DataContext = viewModelAccessor.Current;
        }
    }
}
