/*
 * Holds accepted client handlers in a first-in, first-out queue wrapped by Queue.Synchronized, so
 * single calls from the listener thread and from other threads do not corrupt it. SyncRoot exposes
 * the queue's lock.
 */
using System.Net.Sockets;
using System.Collections;

namespace ElbeRo
{
	/// <summary>
	/// Summary description for ClientConnectionPool.
	/// </summary>
	/// 
	internal class ClientConnectionPool
	{

        /// <summary>
        /// Queue. Synchronized method returns a synchronized (thread safe) wrapper for the System.Collections.Queue.
        /// </summary>
        private Queue SyncdQ = Queue.Synchronized(new Queue());

        public ClientConnectionPool()
        {
        }

        /// <summary>
        /// Add client to end of queue.
        /// </summary>
        public void Enqueue(ClientHandler client)
        {
            SyncdQ.Enqueue(client);
        }

        /// <summary>
        /// Remove client from front of queue.
        /// </summary>
        public ClientHandler Dequeue()
        {
            // Dequeue on an empty queue throws InvalidOperationException; a Count check followed
            // by Dequeue acts as one step only when both run under a lock on SyncRoot.
            return (ClientHandler)SyncdQ.Dequeue();
        }

        /// <summary>
        /// Returns the number of elements in the queue.
        /// </summary>
        public int Count
        {
            get { return SyncdQ.Count; }
        }

        /// <summary>
        /// Returns the object to be used for synchronization.
        /// </summary>
        public object SyncRoot
        {
            get { return SyncdQ.SyncRoot; }
        }


		
	}
}
