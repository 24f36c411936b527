/*
 * Turns text frames shaped as "requestID;command;args" into a higher-level OnMessage call, parsing
 * args as JSON. The handler gets a callback that sends its reply as JSON tagged with the same
 * requestID. A case-insensitive "websocketp.init" frame gets a fixed acknowledgement, and non-text
 * frames go to the base handler.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace WebSocketSharp.Server
{
    public class TrackableWebSocketBehavior : WebSocketBehavior
    {
        public TrackableWebSocketBehavior()
        {
            this.Serialize("");
        }

        protected string Serialize(object obj)
        {
            using (System.IO.StringWriter sw = new System.IO.StringWriter())
            {
                JsonSerializer ser = new JsonSerializer();
                ser.Serialize(sw, obj);
                sw.Flush();
                return sw.GetStringBuilder().ToString();
            }
        }

        protected object Deserialize(string data)
        {
            // An empty or null argument part yields null instead of reaching JToken.Parse.
            if (string.IsNullOrEmpty(data))
                return null;
            return JToken.Parse(data);
        }

        protected void ThrowException(Exception exp)
        {
            // Sends {"error":{"type":...,"message":...}} to the client rather than raising the
            // exception.
            Send(
                Serialize(new
                {
                    error = new
                    {
                        type = exp.GetType().Name,
                        message = exp.Message
                    }
                })
             );
        }

        private void _SendResponse(object response, string requestID)
        {
            // The reply looks like {"response":...,"requestID":"7"}, so the client can match it to
            // its request.
            Send(Serialize(new
            {
                response,
                requestID
            }));
        }

        protected virtual void OnMessage(MessageWithResponseEventArgs e)
        {
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsText)
            {
                if (e.Data.ToLower() == "websocketp.init")
                {
                    Send("websocketp.init.succeed");
                    return;
                }

                // The limit of 3 keeps semicolons inside the arguments, e.g. "7;say;\"a;b\"" gives
                // "7", "say" and "\"a;b\"".
                var split = e.Data.Split(new[] { ';' }, 3);
                if (split.Length >= 2)
                {
                    var requestID = split[0];
                    var commandName = split[1];
                    var argumentsJson = "";
                    if (split.Length > 2)
                        argumentsJson = split[2];                        

                    // The lambda captures this message's requestID, so each handler reply goes out
                    // tagged with the ID it answers.
                    MessageWithResponseEventArgs messageArgs = new MessageWithResponseEventArgs(
                        (o) =>
                         {
                             _SendResponse(o, requestID);
                         }
                        );
                    messageArgs.Command = commandName;
                    messageArgs.CommandArgs = Deserialize(argumentsJson);
                    OnMessage(messageArgs);
                }
                else
                {
                    // Reached for text without a semicolon, such as "ping".
                    throw new Exception("Invalid command format");
                }
                return;
            }

            base.OnMessage(e);
        }
    }
}
