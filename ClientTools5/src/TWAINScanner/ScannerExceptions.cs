/*
 * Three exception types for scanner failures; only ScannerTwainException takes a message of its
 * own.
 */
using System;

namespace Bradetor.Didgah.ClientTools.TWAINScanner
{
    public class ScannerNotInstalledException : Exception
    {
    }

    public class ScannerSelectDeviceException : Exception
    {
    }

    public class ScannerTwainException : Exception
    {
        public ScannerTwainException(string message)
            : base(message)
        {
        }
    }
}
