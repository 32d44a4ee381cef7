/*
 * Suppresses duplicate handling of the same request from different processes within a short
 * window. IsLocked first drops expired entries, then reports locked when another entry holds the
 * same context object and equal parameters, and otherwise records or refreshes the caller's own
 * entry. Entries live in one static dictionary keyed by context text and process ID, and each
 * expires LockDuration seconds after it is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace com.sap.nw.nwbc.processagent.utils
{
    public class SyncLock
    {
        /// <summary>
        /// Number of seconds each entry stays valid after it is created or refreshed.
        /// </summary>
        internal static int LockDuration = 2; // in seconds
        private static readonly Dictionary<string, LockObject> _listOfLockObjects = new Dictionary<string, LockObject>();

        /// <summary>
        /// For example, process 10 calls with context C and parameter "A", gets false and adds key
        /// C-10. Process 20 then calls with C and "A" within two seconds, gets true and adds
        /// nothing. When process 10 repeats the call, it gets false again and its expiry is pushed
        /// back.
        /// </summary>
        public static bool IsLocked(object context, int procId, params object[] parameters)
        {   
            // First clean up
            Cleanup();

            bool locked = false;

            // Now check if we found matching lock object
            LockObject sourceLockObject = new LockObject(context, procId, parameters);
            // A caller never blocks itself, because its own key is replaced by the new entry,
            // which renews the expiry time.
            if (_listOfLockObjects.ContainsKey(sourceLockObject.Key))
            {
                _listOfLockObjects[sourceLockObject.Key] = sourceLockObject;
                AgentService.WriteTrace($"### SyncLock ### => Updated existing lock object {sourceLockObject}", TraceLevel.Verbose);
            }
            else
            {
                foreach (LockObject lockObject in _listOfLockObjects.Values)
                {
                    // Found matching lock object
                    if(lockObject.AreEqualContext(sourceLockObject))
                    {
                        AgentService.WriteTrace($"### SyncLock ### => !!!!!!!! LOCK FOUND from process ID {lockObject.ProcessId}", TraceLevel.Verbose);
                        locked = true;
                        break;
                    }
                }

                // Is current context not locked
                if(!locked)
                {
                    _listOfLockObjects.Add(sourceLockObject.Key, sourceLockObject);
                    AgentService.WriteTrace($"### SyncLock ### => Added lock object for current process {sourceLockObject}", TraceLevel.Verbose);
                }
            }
            return locked;
        }

        /// <summary>
        /// Expired entries are gathered first and removed afterwards because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private static void Cleanup()
        {
            List<LockObject> lockObjectsToRelease = new List<LockObject>();

            // Clean current own process object
            foreach (LockObject curLockObject in _listOfLockObjects.Values)
            {
                if (curLockObject.Locktime < DateTime.Now)
                {
                    lockObjectsToRelease.Add(curLockObject);
                }
            }

            foreach (var obj in lockObjectsToRelease)
            {
                _listOfLockObjects.Remove(obj.Key);
                AgentService.WriteTrace($"### SyncLock ### => Removed lock object {obj}", TraceLevel.Verbose);
            }
        }
    }

    public class LockObject
    {
        public object Context;
        public int ProcessId;
        public object[] Parameters;
        public DateTime Locktime;
        
        public LockObject(object context, int procId, object[] parameters)
        {
            Context = context;
            ProcessId = procId;
            Parameters = parameters;
            Locktime = DateTime.Now.AddSeconds(SyncLock.LockDuration);
        }

        public string Key
        {
            get { return Context.ToString() + "-" + ProcessId.ToString(); }
        }

        /// <summary>
        /// Checks if the context of two lock objects are equal
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool AreEqualContext(LockObject other)
        {
            // Context is compared by reference, while parameters are compared with Equals position
            // by position, and a different parameter count never matches.
            if(Context == other.Context && Parameters.Length == other.Parameters.Length)
            {
                for(int i=0;i < Parameters.Length;i++)
                {
                    if(Parameters[i].Equals(other.Parameters[i]) == false)
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public override string ToString()
        {
            string lockStr = $"Context: {Context}, ProcId: {ProcessId}, Params: ";
            foreach(var param in Parameters)
            {
                lockStr += param.ToString() + ",";
            }

            lockStr += " LOCKED until " + Locktime.ToLongTimeString();

            return lockStr;
        }
    }
}
