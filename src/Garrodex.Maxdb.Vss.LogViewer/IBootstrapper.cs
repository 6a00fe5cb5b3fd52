/*
 * Declares the startup step that builds a SimpleInjector container from a design-mode flag and the
 * command-line arguments.
 */
using Garrodex.Maxdb.Vss.LogViewer.Messages;
using SimpleInjector;

namespace Garrodex.Maxdb.Vss.LogViewer
{
    public interface IBootstrapper
    {
        Container Bootstrap(bool designMode, CommandLineArguments arguments);

    }
}
