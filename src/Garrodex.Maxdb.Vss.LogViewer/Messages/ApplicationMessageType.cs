/*
 * Lists the kinds of application-level request an ApplicationMessage can carry: exit the
 * application, or show the window.
 */
namespace Garrodex.Maxdb.Vss.LogViewer.Messages
{
    public enum ApplicationMessageType
    {
        Exit,
        ShowWindow
    }
}
