using System;

namespace WebSocketSharp.Server
{
    /// <summary>
    /// Carries one parsed command together with the callback that answers it.
    /// </summary>
    public class MessageWithResponseEventArgs
    {
        private Action<object> _SendResponseAction;

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <value>The command.</value>
        public string Command {get; set;}

        /// <summary>
        /// Gets the command JToken args.
        /// </summary>
        /// <value>The arguments. Can be a string, JSON array or object.</value>
        public dynamic CommandArgs {get; set;}

        /// <summary>
        /// The action is invoked on every SendResponse call, so each call sends one more reply.
        /// </summary>
        public MessageWithResponseEventArgs(Action<object> SendResponseAction)
        {
            this._SendResponseAction = SendResponseAction;
        }

        /// <summary>
        /// Send the specified command response.
        /// </summary>
        /// <param name="o">The commands object response.</param>
        public void SendResponse(object o)
        {
            this._SendResponseAction.Invoke(o);
        }
    }
}
