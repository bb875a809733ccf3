/*
 * Adds a NewMessage event to BaseServer; RaiseEvent calls its subscribers with this server as
 * sender and does nothing when none are attached.
 */
using System;
using System.Net.Sockets;

namespace ixviLor
{

    internal abstract class InteractiveServer : BaseServer
    {
        event EventHandler _newMessage;

        internal event EventHandler NewMessage
        {
            add
            {
                _newMessage += value;
            }
            remove
            {
                _newMessage -= value;
            }
        }

        internal void RaiseEvent(EventArgs e)
        {
            if (_newMessage != null)
                _newMessage(this, e);
        }
    }
}
