/*
 * Exceptions the socket handlers raise for a bad command; the command one always reports the same
 * fixed message.
 */
using System;
using TwainDotNet;

namespace Bradetor.Didgah.ClientTools.SocketServices
{
    public class InvalidCommandException : Exception
    {
        public override string Message
        {
            get
            {
                return "The provided command is not valid";
            }
        }
    }

    public class InvalidCommandArgumentException : Exception
    {

    }
}
