using System;
using System.Collections.Generic;

namespace NorveRix
{
    /// <summary>
    /// Process-wide event bus. A listener is either global (it hears every event) or belongs to
    /// one client session id (it hears the events posted to all, and those posted to its client).
    /// A listener is held once per client however often it is added.
    /// </summary>
    public class EventBus
    {
        private static EventBus instance = new EventBus();

        private List<IEventNotification> globalListeners = new List<IEventNotification>();
        private Dictionary<string, List<IEventNotification>> clientListeners = new Dictionary<string, List<IEventNotification>>();

        private EventBus()
        {
        }

        public static EventBus GetInstance()
        {
            return instance;
        }

        public void AddListener(IEventNotification listener)
        {
            lock (this)
            {
                if (!globalListeners.Contains(listener))
                    globalListeners.Add(listener);
            }
        }

        public void AddListener(string sid, IEventNotification listener)
        {
            lock (this)
            {
                if (!clientListeners.ContainsKey(sid))
                    clientListeners[sid] = new List<IEventNotification>();
                if (!clientListeners[sid].Contains(listener))
                    clientListeners[sid].Add(listener);
            }
        }

        public void RemoveListener(string sid, IEventNotification listener)
        {
            lock (this)
            {
                if (sid != null && clientListeners.ContainsKey(sid))
                    clientListeners[sid].Remove(listener);
                globalListeners.Remove(listener);
            }
        }

        /// <summary>
        /// Drops every listener of a client whose session has ended.
        /// </summary>
        public void UnregisterClient(string sid)
        {
            lock (this)
            {
                clientListeners.Remove(sid);
            }
        }

        public void Notify(string eventName)
        {
            Notify(eventName, null);
        }

        /// <summary>
        /// Posts an event to every listener, global and of every client.
        /// </summary>
        public void Notify(string eventName, object eventArg)
        {
            List<IEventNotification> targets;
            lock (this)
            {
                targets = new List<IEventNotification>(globalListeners);
                foreach (List<IEventNotification> listeners in clientListeners.Values)
                    targets.AddRange(listeners);
            }
            Deliver(targets, eventName, eventArg);
        }

        public void NotifyClient(string sid, string eventName)
        {
            NotifyClient(sid, eventName, null);
        }

        /// <summary>
        /// Posts an event to the global listeners and to the listeners of client sid only.
        /// </summary>
        public void NotifyClient(string sid, string eventName, object eventArg)
        {
            List<IEventNotification> targets;
            lock (this)
            {
                targets = new List<IEventNotification>(globalListeners);
                if (sid != null && clientListeners.ContainsKey(sid))
                    targets.AddRange(clientListeners[sid]);
            }
            Deliver(targets, eventName, eventArg);
        }

        // Listeners are called outside the lock, so they may add or remove listeners; one that
        // throws does not stop the others.
        private void Deliver(List<IEventNotification> targets, string eventName, object eventArg)
        {
            foreach (IEventNotification listener in targets)
            {
                try
                {
                    listener.Notify(eventName, eventArg);
                }
                catch (Exception e)
                {
                    Logger.Error("Unexpected error delivering " + eventName + ": " + e.ToString());
                }
            }
        }
    }
}
