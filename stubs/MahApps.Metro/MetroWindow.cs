// Stand-in for the MahApps.Metro package (not served): MetroWindow, the window the log viewer's main window derives from.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
