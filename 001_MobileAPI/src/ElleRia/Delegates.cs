namespace ixviLor
{
    internal delegate void MessageDelegate(string msg);
}
