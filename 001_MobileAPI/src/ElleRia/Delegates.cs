/*
 * Declares callback signatures: one taking no arguments, three taking one string.
 */
namespace ixviLor
{
    internal delegate void ConnectDelegate();
    internal delegate void DisconnectDelegate(string msg);
    internal delegate void MessageDelegate(string msg);
    internal delegate void DataDelegate(string buf);
}
