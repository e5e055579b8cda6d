/*
 * Runs NoOfThreadsToStart worker threads over a ClientConnectionPool. Each worker takes the handler
 * at the front of the queue, lets it process one read, and puts it back at the end while it is
 * Alive, so that one connection can send many requests and several connections share the workers.
 */
using System.Threading;

namespace ElbeRo
{
	/// <summary>
	/// Serves the client handlers queued in a ClientConnectionPool.
	/// </summary>
	internal class ClientService
	{
		private ClientConnectionPool ConnectionPool;
		private bool ContinueProcess = false;
		private Thread[] ThreadTask;

		public int NoOfThreadsToStart = 5;

		public ClientService(ClientConnectionPool ConnectionPool)
		{
			this.ConnectionPool = ConnectionPool;
		}

		public void Start()
		{
			ContinueProcess = true;
			ThreadTask = new Thread[NoOfThreadsToStart];
			for (int i = 0; i < ThreadTask.Length; i++)
			{
				ThreadTask[i] = new Thread(new ThreadStart(this.Process));
				ThreadTask[i].Start();
			}
		}

		private void Process()
		{
			while (ContinueProcess)
			{
				ClientHandler client = null;
				// The Count check and the Dequeue act as one step only under the queue's lock.
				lock (ConnectionPool.SyncRoot)
				{
					if (ConnectionPool.Count > 0)
						client = ConnectionPool.Dequeue();
				}
				if (client != null)
				{
					client.Process();
					if (client.Alive)
						ConnectionPool.Enqueue(client);
					else
						client.Close();
				}
				else
				{
					Thread.Sleep(100);
				}
			}
		}

		public void Stop()
		{
			ContinueProcess = false;
			for (int i = 0; i < ThreadTask.Length; i++)
			{
				ThreadTask[i].Join();
			}
			while (ConnectionPool.Count > 0)
			{
				ConnectionPool.Dequeue().Close();
			}
		}
	}
}
