/*
 * Relays log entries from a shared table of WebServerHandler objects to a remote monitor socket,
 * and listens on that socket for a stop message. StartServerMonitor runs ServeMonitor and
 * StartReceiving runs Receive, each on its own thread. Both loops read the same IsRunning flag,
 * which StopServing, a socket error or a received stop message clears.
 */
namespace SolteVan
{
	using System.Collections;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using MelroRioHTTPServerConfigLib;

	public class RemoteMonitorHandler
	{
		private Socket RemoteMonitor;
		private Hashtable Handlers;
		private bool IsRunning;
		/// <summary>
		/// Shared by all instances: each constructor and each read of MonitorID takes the next
		/// value.
		/// </summary>
		private static int ID=0;
		private Encoding CurrentEncoding;
		private int BufferSize;
		private int OwnID;

		public RemoteMonitorHandler(Socket s, Hashtable han)
		{
			OwnID=(ID++);
			IsRunning=false;
			this.RemoteMonitor=s;
			this.Handlers=han;
			this.CurrentEncoding=Encoding.UTF8;
			this.BufferSize=16000;
		}

		/*
		 * MONITOR -> SERVER
		 */
		public void StartServerMonitor()
		{
			ThreadStart ts=new ThreadStart(this.ServeMonitor);
			Thread t=new Thread(ts);
			t.Name="ServeThread MonitorHandler"+OwnID;
			t.Start();
			IsRunning=true;
		}

		public void ServeMonitor()
		{
			IsRunning=true;
			// Idle countdown: each pass waits 2 s, so with nothing to send the loop ends after 100
			// passes, about 200 s; any sent message resets it to 200 passes, about 400 s.
			int conta_run=100;
			while(IsRunning && conta_run-->0)
			{
				// prendi info
				foreach(DictionaryEntry de in Handlers)
				{
					WebServerHandler wsh=(WebServerHandler) de.Value;
					try
					{
						foreach(string bmsg in wsh.GetInfoStore(LogType.Info))
						{
							conta_run=200;
							this.RemoteMonitor.Send(this.CurrentEncoding.GetBytes(Framing.IncapsulaMSG(bmsg)));
						}
					}
					catch
					{
						IsRunning=false;
					}

					wsh.InfoStore.Clear();
				}
				Thread.Sleep(2000);
			}
			try
			{
				// Sent when the countdown has run out; a failure here is ignored, since the
				// monitor may already have closed.
				if(conta_run<1)
					this.RemoteMonitor.Send(this.CurrentEncoding.GetBytes(Framing.IncapsulaMSG(MSGTag.StopHandlers)));
				this.RemoteMonitor.Shutdown(SocketShutdown.Both);
			}
			catch
			{
				//il monitor se ne è già andato
			}
			IsRunning=false;
			this.RemoteMonitor.Close();
		}

		/*
		 * MONITOR -> CONSOLE
		 * ho bisogno di un autonomo perché non ho una iscizlaizzazionbe da fare con il web server
		 */

		public void StartReceiving()
		{
			ThreadStart ts=new ThreadStart(this.Receive);
			Thread t=new Thread(ts);
			t.Name="ReceiveThread MonitorHandler"+OwnID;
			t.Start();
			IsRunning=true;
		}

		public void Receive()
		{
			byte[] buffer=new byte[BufferSize];
			
			while(IsRunning)
			{
				// ricezione dal monitor
				string[] sReceived=null;

				try
				{
					sReceived = Framing.DeCapsulaMSG(Framing.GetStringFromSocket(this.RemoteMonitor));
				}
				catch
				{
					IsRunning=false;
				}

				// Elaborazione Messaggio
				if(sReceived!=null && sReceived.Length>0)
				{
					// Only the first decoded message is checked, and the socket is polled every 4
					// s.
					if(Framing.IsStopMsg(sReceived[0]))
						IsRunning=false;
				}	

				Thread.Sleep(4000);
			}

			// becca fine
			IsRunning=false;
		}
		public void StopServing() {this.IsRunning=false;}

		public static int MonitorID
		{
			get {return ID++;}
		}

	}
}
