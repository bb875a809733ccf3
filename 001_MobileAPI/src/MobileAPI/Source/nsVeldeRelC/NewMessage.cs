/*
 * Event arguments that pair a message string with an endpoint; both are set once in the
 * constructor and exposed read-only, with no null checks.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ixviLor
{
    internal class NewMessage : EventArgs
    {
        private System.Net.EndPoint _endPoint;
        private string _message;

        internal NewMessage(EndPoint endPoint, string message)
        {
            _endPoint = endPoint;
            _message = message;
        }

        internal EndPoint EndPoint
        {
            get { return _endPoint; }
        }

        internal string Message
        {
            get { return _message; }
        }
    }
}
