using Garrodex.MVVM;

namespace Garrodex.Maxdb.Vss.LogViewer.ViewModel
{
    /// <summary>
    /// A view model the main window can show as its whole content.
    /// </summary>
    public interface IContentView : IViewModel
    {
    }
}
