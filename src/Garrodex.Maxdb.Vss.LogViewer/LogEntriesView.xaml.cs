using System.Windows.Controls;

namespace Garrodex.Maxdb.Vss.LogViewer
{
    /// <summary>
    /// Interaction logic for LogEntriesView.xaml
    /// </summary>
    public partial class LogEntriesView : UserControl
    {
        /// <summary>
        /// Only loads the XAML; there is no code-behind logic.
        /// </summary>
        public LogEntriesView()
        {
            InitializeComponent();
        }
    }
}
