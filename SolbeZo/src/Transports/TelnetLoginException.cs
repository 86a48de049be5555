/*
 * Exception that carries a ConnectionResult with its message, for reporting a login outcome.
 */
using System;

namespace SolbeZo.Transports
{
    class TelnetLoginException : Exception
    {
        public ConnectionResult ConnectionResult { get; }
        public TelnetLoginException(string message, ConnectionResult connectionResult) : base(message)
        {
            ConnectionResult = connectionResult;
        }
    }
}
