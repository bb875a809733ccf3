/*
 * Runs the subclass's OnProcessRequest back to back on a background thread from Start until Stop
 * or Dispose sets the state to stopped; the loop checks the state only between calls, so a call in
 * progress finishes first. Start does nothing while already started.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;

namespace ixviLor
{
    internal abstract class BaseServer : IDisposable
    {
        const int _stoppedState = 0;
        const int _startedState = 1;
        private Thread _listenThread;
        private int _serverState;
        private bool _disposed;

        protected internal abstract void OnProcessRequest();
        internal void Start()
        {
            // Start server
            if (_serverState == _stoppedState)
            {
                _serverState = _startedState;
                _listenThread = new Thread(OnListen);
                // A background thread does not keep the process alive.
                _listenThread.IsBackground = true;
                _listenThread.Start();
            }
        }
        internal void Stop()
        {
            Dispose();
        }
        private void OnListen()
        {
            while (_serverState != _stoppedState)
            {
                // Process request
                OnProcessRequest();
            }
        }
        protected internal virtual void Dispose(bool disposing)
        {
            _serverState = _stoppedState;
        }
        /// <summary>
        /// The _disposed guard makes Dispose(bool) run at most once, whether reached here or
        /// through the finalizer, which passes false.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        ~BaseServer()
        {
            if (!_disposed)
            {
                _disposed = true;
                Dispose(false);
            }

        }
    }
}
