/*
 * Connects a TCP client to the web server and shows the messages it receives in a ListBox. After
 * Connect, StartPollWebServer runs PollWebServer on a separate thread. That thread reads and
 * unframes messages, buffers them in Received, and shows them on the ListBox's thread, sleeping
 * two seconds between passes. DisConnect sends a framed stop marker, and StopPollWebServer clears
 * IsRunning so the loop exits after its current pass.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Windows.Forms;
using System.Threading;
using System.Text;

namespace SolteVan
{
	/// <summary>
	/// Summary description for RemoteMonitor.
	/// </summary>
	public class RemoteMonitor
	{
		private IPEndPoint WebServer;
		private Socket WebServerSocket;
		private bool IsRunning;
		private ArrayList Received;
		private ListBox ControlToRefresh;

		private int BufferSize;

		private Encoding CurrentEncoding;

		public RemoteMonitor(System.Net.IPEndPoint ServerIPE,ListBox c)
		{
			CurrentEncoding=System.Text.Encoding.UTF8;
			BufferSize=16000;
			
			ControlToRefresh=c;
			Received=new ArrayList();
			WebServer=ServerIPE;
			
			//creazione socket principale, pronto per la connessione
			WebServerSocket=new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		}

		/// <summary>
		/// With no ListBox supplied, messages go into a new ListBox created here.
		/// </summary>
		public RemoteMonitor(System.Net.IPEndPoint e)
			:this(e,new ListBox())		
		{}

		public bool Connect()
		{
			try
			{
				WebServerSocket.Connect(WebServer);
				return true;
			}
			catch(Exception e)
			{
				Util.Error(e.Message+" "+WebServer.ToString());
				return false;
			}
		}

		public bool DisConnect()
		{
			try
			{
				// Only sends the stop marker; polling continues until IsRunning is cleared.
				WebServerSocket.Send(CurrentEncoding.GetBytes(Framing.IncapsulaMSG(MSGTag.StopHandlers)));
				return true;
			}
			catch(Exception e)
			{
				Util.Error(e.Message);
				return false;
			}
		}

		public void StartPollWebServer()
		{
			ThreadStart PollReal=new ThreadStart(PollWebServer);
			Thread PollThread=new Thread(PollReal);
			PollThread.Name="ClientMonitor";
			PollThread.Start();
			// PollWebServer also sets IsRunning itself, so the loop starts even if the thread runs
			// before this line.
			IsRunning=true;
			ControlToRefresh.Items.Add("######################## Connected ###########################");
		}

		public void StopPollWebServer()
		{
			IsRunning=false;
			ControlToRefresh.Items.Add("######################## Disconnected ###########################");
		}
		
		public void PollWebServer()
		{
			IsRunning=true;
			while (IsRunning)
			{
				//per ogni messaggio ricevuto
				string[] readed=Framing.DeCapsulaMSG(Framing.GetStringFromSocket(WebServerSocket));
				// Skips a null result and drops empty strings.
				if (readed!=null)
				{
					foreach (string k in readed)
						if (k!="")
							Received.Add(k);
				}
				
				//controlla gli ultimi messaggi arrivati, nel thread del ListBox
				MethodInvoker show=delegate
				{
					foreach (string k in Received)
					{
						ControlToRefresh.Items.Add(k);
						// A message equal to the stop marker ends polling after this pass.
						if (MSGTag.StopHandlers==k)
						{
							ControlToRefresh.Items.Add(DateTime.Now.ToString()+" - Received Server timeout message for inactivity. Please reconnect if desired");
							StopPollWebServer();
						}
					}
					//ScrollLastMessage
					ControlToRefresh.SelectedIndex=ControlToRefresh.Items.Count-1;

					ControlToRefresh.Refresh();
					// Invoke waits for the delegate, so Received is emptied before the next read
					// adds to it.
					Received.Clear();
				};
				if (ControlToRefresh.InvokeRequired)
					ControlToRefresh.Invoke(show);
				else
					show();
				Thread.Sleep(2000);
			}
		}
	}
}
