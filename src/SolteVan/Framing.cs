/*
 * Wraps string messages between MSGTag.Begin and MSGTag.End so a receiver can split a socket read
 * back into whole messages. PutStringInSocket frames and sends, GetStringFromSocket reads what is
 * pending, and DeCapsulaMSG splits that text; further checks test for the StopHandlers and
 * UserName prefixes.
 */
namespace SolteVan
{
	using System;
	using System.Net.Sockets;
	using System.Text;
    using System.Threading;

    /// <summary>
    /// Classe per la gestione dello scambio di messaggi tra client e server secondo l'qopproccio di incapsulare in delle parole di controllo
    /// i corpi di messaggio, in modo da ricostruirli anche se sono spezzati. Aumenta il longing ma dovrebbe funzionare.
    /// </summary>
	public class Framing
	{
		public static string IncapsulaMSG(string dati) 
		{return MSGTag.Begin+dati+MSGTag.End;}

		/// <summary>
		/// Finds each Begin/End pair in turn, each search starting just past the previous hit, and
		/// collects the text between them: Begin a End Begin b End yields {a, b}. Null input
		/// returns null; text with no End returns an empty array.
		/// </summary>
		public static string[] DeCapsulaMSG(string dati)
		{
			if(dati!=null)
			{
				string [] sres=new string[1000];
				int pos=-1;
				int end=0;
				int i=0;

				try
				{
					while(end!=-1)
					{
						pos=dati.IndexOf(MSGTag.Begin, pos+1);
						end=dati.IndexOf(MSGTag.End, end+1);
			
						if(end!=-1)
							sres[i++]=dati.Substring(pos+MSGTag.Begin.Length, end-(pos+MSGTag.Begin.Length));
					}
				
					string[] res = new string[i];
					for(int k=0; k<res.Length; k++)
						res[k]=sres[k];
				
					return res;
				}
				catch
				{
					// Any exception, such as more than 1000 messages overflowing sres, returns the
					// whole unsplit input as one element.
					string[] res = new string[1];
					res[0]=dati;
					return res;
				}
			}
			return null;
		}

		public static string ArrayString2String(string[] array)
		{
			return ArrayString2String(array, ";\n ");
		}

		/// <summary>
		/// Appends each non-null element followed by the separator, so the result ends with one;
		/// stays null for a null or all-null array.
		/// </summary>
		public static string ArrayString2String(string[] array, string separatore)
		{
			string blg=null;
			if(array!=null)
			{
				foreach(string ss in array)
					if(ss!=null) blg+=(ss+separatore);
			}
			return blg;
		}

		/// <summary>
		/// Reads only bytes already pending, in chunks of up to 10000 decoded as UTF-8, pausing 10
		/// ms between reads; returns null when nothing is available.
		/// </summary>
		public static string GetStringFromSocket(Socket s)
		{
			byte[] buffer=new byte[10000];
			int sizemsg;
			string res=null;
			
			while(s.Available>0)
			{
				sizemsg=s.Receive(buffer, 0, Math.Min(s.Available, buffer.Length), SocketFlags.None);
				res+=Encoding.UTF8.GetString(buffer, 0, sizemsg);
				Thread.Sleep(10);
			}
			return res;
		}

		public static int PutStringInSocket(Socket s, string msg)
		{
			byte[] bmsg = Encoding.UTF8.GetBytes(IncapsulaMSG(msg));
			if (s.Connected) return s.Send(bmsg);
			return 0;
		}

		public static bool IsStopMsg(string NameMsg)
		{
			return NameMsg.StartsWith(MSGTag.StopHandlers);
		}
		

		public static bool IsUserName(string NameMsg)
		{return NameMsg.StartsWith(MSGTag.UserName);}

		public static string GetName(string NameMsg)
		{
			if(IsUserName(NameMsg))
				return NameMsg.Substring(MSGTag.UserName.Length, NameMsg.Length-MSGTag.UserName.Length);
			return NameMsg;
		}

	}
}
