/*
 * A messenger payload that carries an application-level request, whose kind is given by Type.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Garrodex.Maxdb.Vss.LogViewer.Messages
{
    public class ApplicationMessage
    {
        public ApplicationMessageType Type { get; set; }
    }
}
