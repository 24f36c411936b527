/*
 * Answers a "getVersion" request with the entry assembly's version as a string; any other command
 * is passed to ThrowException as an InvalidCommandException.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using WebSocketSharp.Server;

namespace Bradetor.Didgah.ClientTools.SocketServices
{
    public class VersionInfoSocket : TrackableWebSocketBehavior
    {
        protected override void OnMessage(MessageWithResponseEventArgs e)
        {
            switch (e.Command)
            {
                case "getVersion":
                    {
                        // Uses the executable that started the process, not the assembly this
                        // class sits in.
                        e.SendResponse(Assembly.GetEntryAssembly().GetName().Version.ToString());
                        break;
                    }
                default:
                    ThrowException(new InvalidCommandException());
                    break;
            }
        }

    }
}
