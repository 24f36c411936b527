/*
 * Raised when a Word document address does not start with http or https.
 */
using System;

namespace Bradetor.Didgah.ClientTools.SocketServices
{
    public class InvalidWordFileUrlException : Exception
    {
    }
}
