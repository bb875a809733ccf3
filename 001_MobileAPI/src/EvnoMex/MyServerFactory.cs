/*
 * Keeps a process-wide registry of MyAsyncServer objects in one static HybridDictionary, keyed by
 * string. Lookups of unknown keys return null, adding a key that is already present is ignored,
 * and removing an absent key is ignored. None of these methods lock; SyncObject exposes a shared
 * object that callers can lock around them.
 */
using System;

namespace ixviLor {
    internal sealed class MyServerFactory {

        /// <summary>
        /// HybridDictionary with capacity 3 starts as a small list and switches to a hashtable as
        /// it grows; string keys compare case-sensitively.
        /// </summary>
        internal static System.Collections.Specialized.HybridDictionary ServerList = new System.Collections.Specialized.HybridDictionary(3);

        internal static MyAsyncServer GetServer(string key) {
            if (ServerList.Contains(key)) {
                MyAsyncServer myAsyncConnection;
                // The "as" cast gives null if the stored value is not a MyAsyncServer.
                myAsyncConnection = ServerList[key] as MyAsyncServer;
                return myAsyncConnection;
            }
            return null;
        }

        internal static bool Contains(string key) {
            if (!ServerList.Contains (key)) {
                return false;
            }
            return true;
        }

        internal static void AddServer(string key, MyAsyncServer listener) {
            if (!ServerList.Contains(key)) {
                ServerList.Add(key, listener);
            }
        }

        internal static void RemoveServer(string key) {
            if (ServerList.Contains(key)) {
                ServerList.Remove(key);
            }
        }

        private static Object moSyncObject = new object ();

        internal static Object SyncObject {
            get {return moSyncObject;}
        }
    }
}
