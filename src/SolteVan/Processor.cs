using System;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Web;
using MelroRioHTTPServerConfigLib;

namespace SolteVan
{
	/// <summary>
	/// The Connection Processor is the crucial part
	/// of the web server
	/// </summary>
	public class Processor
	{
		//socket a cui è connesso il client
		private Socket CurrentSocket;

		//la dim del buffer
		private int BufferSize;

		//l'id reale del processor
		private long ID;
		private static long ProcID=0;
		protected static ulong ProcessedRequests=0;

		//quanti bytes sono stati spediti
		protected static ulong SentBytes=0;

		//tentativi di attesa (da 100 ms) per una richiesta
		private int TimeOut;

		//indice di lettura nel buffer Offal
		private int OffalInd;

		//da dove iniziano e finiscano i bytes spediti della pagina richiesta (per i range e pagine non interamente spedite)
		private long OffsetStart,OffsetEnd;

		//quanti bytes sono stati spediti. Utile utile per il log e per fare il resume se si tenta di spediere la stessa roba
		private long SentBodyBytes;

		//quanti bytes sono interessati alla richiesta, in lettura o scrittura
		private long CLength;

		//quante connessione aperte. ogni processore che è connesso tenta di modificarla
		public static int OpenConnections=0;

		//per la lettura della pagina da mettere in SOCK
		private FileStream FileToSend;

		//per la scrittura dei dati letti da SOCK
		private FileStream FileToStore;

		//riferimento all'oggetto logger
		private Logger DebugList;

		//contiene gli elementi riguardanti la richiesta vera e propria (definito in RFC)
		private string Request,Name,Method,Url,UrlForFile,Protocol,Code,RootDir,Params,CacheDir;

		//contiene tutte le restanti richieste
		private string[] Headers;

		//quali sono le estensioni considerate dinamiche (gestite da PHP)
		private string[] DynExt;

		//contengono rispettivamente gli header ricevuti e quelli da spedire
		private Hashtable RecHeadersTable,ResHeadersTable;

		//indica se le richieste non sono nuove e quindi le connessioni non vanno chiuse dopo il processing dei dati
		private bool KeepAlive,AttemptedClose,ReallyClosed,NothingEverReceived,ResponseCodeSent;

		//buffer usato per il riutilizzo dei bytes
		private byte[] Offal;

		//configurazione del server
		private SiteList LocalList;

		private Encoding CurrentEncoding;

		/// <summary>
		/// Crei un nuovo processor con lista dei siti. Il processor così creato prenderà le caratteristiche del primo sito
		/// </summary>
		/// <param name="s">Socket da gestire</param>
		/// <param name="d">Logger dove mettere le varie richieste (singolo logger per tutta l'applicazione)</param>
		/// <param name="IDl">ID del processor (accresciuto dal chiamante)</param>
		/// <param name="sl">Lista dei siti</param>
		public Processor(Socket s,Logger d,long IDl,SiteList sl):this(s,d,IDl,sl.GetSite(0).Root)
		{
			LocalList=sl;
		}

		/// <summary>
		/// Crei un nuovo processor con una radice singola come parametro
		/// </summary>
		
		public Processor(Socket s,Logger d,long IDl,string rootDir)
		{
			ID=ProcID++;
			CurrentEncoding=System.Text.Encoding.UTF8;
			RecHeadersTable=new Hashtable();
			ResHeadersTable=new Hashtable();

			DynExt=new string[]{".php"};
			KeepAlive=AttemptedClose=ReallyClosed=false;
			NothingEverReceived=true;
			ResponseCodeSent=false;

			BufferSize=8000;
			OffalIndex=0;
			Offal=new byte[0];
			// 80 waits of 100 ms, about 8 seconds, for a request or a POST body.
			TimeOut=80;
			OffsetEnd=OffsetStart=0;
			Code="200 OK";
			CacheDir=Application.StartupPath+"/PHPCache/";
			if (!Directory.Exists(CacheDir))
				Directory.CreateDirectory(CacheDir);

			CurrentSocket=s;
			DebugList=d;
			RootDir=rootDir;
			// Example: IDl 3 and ID 7 give "3L - 7P". The cache file names use it, so each
			// processor writes its own PHP temp file.
			Name=IDl.ToString()+"L - "+ID+"P";
		}
	
		/// <summary>
		/// da chiamare all'inizio del processor, inizia il parsing della richiesta e determina se mantenere la connessione aperta
		/// </summary>
		public void ProcessRequest()
		{
			//se la connessione è KeepAlive deve rispondere sulla stessa connessione a troppe richieste. Lo fa fino a che riceve anche una sola
			//richiesta "isolata". Quindi è il processor che decide per tutto il resto dei processor
			
			do
			{
				// One request per pass. The loop repeats while KeepAlive is set: the Connection
				// header sets it, and a timeout, a failed send or a 404 clears it.
				// ProcessedRequests also counts passes that failed or received nothing.
				int code=ParseRequest();
				if (code==1)
				{
					Handle();
					AddLogLine(LogType.Info);
					ResetProcessor();
				}
				ProcessedRequests++;
			} while (KeepAlive);

			ShutDownConnetcion();
		}

		/// <summary>
		/// Returns 1 when parsed, 501, 400 or 408 after an error page was sent, and 0 when nothing
		/// arrived on a connection that already served a request.
		/// </summary>
		private int ParseRequest()
		{
			int toRet=0;
			string gotHead=GetHeaders();

			//controlla che le richieste ricevute siano in formato HTTP. Quindi deve essere della forma : Method Url Protocol
			
			if (gotHead!=null && gotHead!="")
			{
				NothingEverReceived=false;
				ResponseCodeSent=false;

				// Splitting on '\r' leaves blank entries at the end, e.g. "A\r\nB\r\n\r\n" gives
				// "A","\nB","\n","\n","". SetRecHeaders drops them by name length.
				string[] allRequests=gotHead.Split(new char[]{'\r'});
				Request=allRequests[0];

				Headers=new string[allRequests.GetLength(0)-1];

				for (int k=1;k<allRequests.GetLength(0);k++)
					Headers[k-1]=allRequests[k].TrimStart(new char[]{'\n'});
				try
				{
					//qui potrebbe crearti problemi se nella richesta ci sono spazi nell'url buttati a caso (o se l'url non è inviato)
					string[] t1=Request.Split(new char[]{' '});
					Method=t1[0];

					if (!Implemented())
					{
						NotSupported();
						AddLogLine(LogType.Error);
						return 501;
					}

					// A missing url or protocol makes t1 too short, and the catch below answers
					// 400.
					string t2=HttpUtility.UrlDecode(t1[1]);

					int qMark=t2.IndexOf("?");
					if (qMark==-1)
						qMark=t2.Length;
					Url=t2.Substring(0,qMark);

					// Sets UrlForFile, so it must run before the root check below. Throwing here
					// is answered as 400.
					RootDir=ChooseRoot();
					//il file richiesto deve stare dentro la radice del sito
					if (!Path.GetFullPath(RootDir+UrlForFile).StartsWith(Path.GetFullPath(RootDir+"/")))
						throw new ArgumentException("Url outside the site root");
					
					// Keeps the '?': "/a/b.php?x=1" gives Url "/a/b.php" and Params "?x=1". With
					// no '?' Params is "".
					Params=t2.Substring(qMark);

					Protocol=t1[2];
					DebugList.Add("PROCESSOR/Parsing - ID="+Name+" - Url: "+Url+"; Method: "+Method+"; Prot: "+Protocol,LogType.ExtendedInfo);

					toRet=1;

					SetRecHeaders();
				}
				catch (Exception e)
				{
					Code="400 Bad Request";
					PutErrorInSocket();
					toRet=400;

					AddLogLine(LogType.Error,e);
				}
			}
			else
				if (NothingEverReceived)
			{
				//se non viene ricevuto nessun header e il processor è nuovo si da errore di timeout
				Code="408 Request Timeout";
				toRet=408;
				PutErrorInSocket();

				AddLogLine(LogType.Error);
			}

			return toRet;
		}

		/// <summary>
		/// Splits the original header request in Hashtable, for better use
		/// </summary>
		public void SetRecHeaders()
		{
			string[] parts;

			//the VALUE field can contain (in theory) multiple ':' args. set the value field, joining all args after the first one
			foreach (string st in Headers)
			{
				// Values may hold ':', so every part after the first is joined back: "Host: a:80"
				// gives name "Host", value "a:80" once one leading space is stripped.
				parts=st.Split(new char[]{':'});
				string name=parts[0];
				string val="";
				for ( int cnt=1 ; cnt < parts.Length ; cnt++ )
				{
					val+=parts[cnt];
					if ( cnt < parts.Length-1 )
						val+=":";
				}
				if ( val.StartsWith(" ") )
					val=val.Remove(0,1);
				// Skips names of two characters or fewer, which drops the blank lines. Names and
				// values are lowercased, and a repeated header keeps its last value.
				if ( name.Length>2 )
					RecHeadersTable[name.ToLower()]=val.ToLower();
			}

			//DEBUG
			foreach (DictionaryEntry s in RecHeadersTable)
				DebugList.Add("PROCESSOR/Headers - ID="+Name+" - "+s.Key+"->"+s.Value,LogType.ExtendedInfo);
		}
		//\EOM

		public void UseHeaders()
		{
			string cr=GetHashVal(RecHeadersTable,"connection");
			if (cr.LastIndexOf("keep-alive")>=0)
				KeepAlive=true;
			else
				KeepAlive=false;

			//GESTORE DEI RANGE (quindi dati sul byte in lettura dalla cache file se sia necessario partire piu avanti o no)

			string range=GetHashVal(RecHeadersTable,"range");

			OffsetStart=0;
			long fileLen=0;
			if (FileToSend!=null)
			{
				fileLen=FileToSend.Length;
				OffsetStart=0;
				OffsetEnd=FileToSend.Length-1;
				
				int eqPos;
				// "bytes=100-199" gives OffsetStart 100, OffsetEnd 199, CLength 100 and
				// Content-Range "bytes 100-199/len". "bytes=100-" keeps OffsetEnd at the last
				// byte. Bad numbers throw to CheckFileExist, which answers 500. Out-of-file
				// offsets are caught later as 416.
				if ((eqPos=range.LastIndexOf("-"))>=0)
				{
					Code="206 Partial Content";

					range=range.Substring(0,eqPos);

					eqPos=range.LastIndexOf("=");
					range=range.Substring(eqPos+1,range.Length-eqPos-1);
					OffsetStart=int.Parse(range);

					range=GetHashVal(RecHeadersTable,"range");
					if (!(range.EndsWith("-")))
					{
						eqPos=range.IndexOf("-");
						int eqPos2=range.Length;
						range=range.Substring(eqPos+1,eqPos2-eqPos-1);
						
						OffsetEnd=int.Parse(range);
					}
					range="bytes "+OffsetStart+"-"+OffsetEnd+"/"+FileToSend.Length;
					CLength=OffsetEnd-OffsetStart+1;
					
					ResHeadersTable["Content-Range"]=range;
				}
			}
			else//nessun file da spedire
				OffsetStart=0;
		}

		private void AddLogLine(string type)
		{
			DebugList.Add("PROCESSOR         - ID="+Name+" - "+Code+" "+Method+" "+Url+" - "+CLength+" - "+CurrentSocket.RemoteEndPoint.ToString(),type);
		}

		private void AddLogLine(string type,Exception e)
		{
			string msg="";
			if (e!=null)
				msg=e.Message;
			DebugList.Add("PROCESSOR         - ID="+Name+" - "+Code+" "+Method+" "+Url+" - "+CLength+" - "+CurrentSocket.RemoteEndPoint.ToString()+" "+msg,type);
		}

		/*
		 * Controlla che il metodo della richiesta sia valido
		 */
		private bool Implemented()
		{
			switch (Method)
			{
				case "GET":
					return true;
				case "HEAD":
					return true;
				case "POST":
					return true;
				default:
					return false;
			}
		}

		private void ResetProcessor()
		{
			//pulisce il processor dalle vecchie richieste in attesa di una nuova
			RecHeadersTable.Clear();
			ResHeadersTable.Clear();

			SentBodyBytes=0;
			Request=Url=Method=Protocol="";
			OffsetEnd=OffsetStart=0;
			Code="200 OK";
		}

		private string GetHashVal(Hashtable h,string key)
		{
			// Key and value are both lowercased. A missing key gives "", never null.
			if (h.ContainsKey(key.ToLower()))
				return h[key.ToLower()].ToString().ToLower();
			else
				return "";
		}

		private void WriteCode()
		{
			PutStringInSocket("HTTP/1.1 "+Code+"\r\n");
		}

		///End OF Methods
		
		//////////////////////////////////////
		//READING/WRITING SOCKET AND INPUT
		//////////////////////////////////////
		private string GetHeaders()
		{
			byte[] B=new byte[BufferSize];
			int cycleLen;
			int timeout=TimeOut;

			string ret="";

			//controlla che tra gli avanzi non abbia lasciato in dietro un "\n\r\n"
			bool found=false;

			// First takes bytes left over from the last read, such as a pipelined next request.
			// The OffalIndex setter empties Offal when it reaches the end, so this loop stops once
			// both are 0.
			while (!(found=ret.EndsWith("\n\r\n")) && OffalIndex!=Offal.GetLength(0))
			{
				char[] chars=CurrentEncoding.GetChars(Offal,OffalIndex,Offal.GetLength(0)-OffalIndex);

				foreach (char c in chars)
				{
					OffalIndex++;
					ret+=c;
					if (ret.EndsWith("\n\r\n"))
						return ret;
				}
			}

			found=false;
			// The header block ends at "\n\r\n". After TimeOut empty polls KeepAlive is cleared,
			// so the connection closes after this pass. Whatever text was read is still returned.
			while (!(found=ret.EndsWith("\n\r\n")) && timeout>0)
			{
				int index=0;

				while (CurrentSocket.Available>0)
				{
					cycleLen=CurrentSocket.Receive(B,SocketFlags.None);
					index=0;
					
					char[] chars=CurrentEncoding.GetChars(B,0,cycleLen);

					foreach (char c in chars)
					{
						index++;

						ret+=c;
						if (ret.EndsWith("\n\r\n"))
						{
							//GESTISCE I POSSIBLEMENTE ALTRI DATI AD ESSA ASSOCIATI (POST INFOS)
							int data_to_remove=cycleLen-index;
							
							Offal=new byte[data_to_remove];
							for (int toRead=0;toRead<data_to_remove;toRead++)
								Offal[toRead]=B[index+toRead];
							
							return ret;
						}
					}
				}

				if (CurrentSocket.Available==0)
				{
					Thread.Sleep(100);
					timeout--;
				}

				if (timeout==0)
					KeepAlive=false;
			}
			return ret;
		}

		/*
		 * Gestisce i dati di un post inseriti negli avanzi o da leggere sulla socket
		 */
		private byte[] ReadByte()
		{
			int cycleLen=0;
			int toRead=0;

			try
			{
				string cLenght=GetHashVal(RecHeadersTable,"Content-Length");
				// A missing or non-numeric Content-Length throws here and is answered 400.
				cycleLen=Int32.Parse(cLenght);
				CLength=cycleLen;

				//inizializzazione offalPos
				toRead=Offal.GetLength(0)-cycleLen;

				FileToStore=new FileStream(RootDir+UrlForFile+"POST.txt",FileMode.Create,FileAccess.ReadWrite);
				if (toRead<0)
					cycleLen+=toRead;
				FileToStore.Write(Offal,OffalIndex,cycleLen);

				OffalIndex+=cycleLen;
			}
			catch
			{
				Code="400 Bad Request";
				FileToStore?.Close();
				return null;
			}

			byte[] B=new byte[BufferSize];
			int temp;
			int timeout=TimeOut;

			while (toRead<0 && timeout>0)
			{
				if (CurrentSocket.Available>0)
				{
					temp=CurrentSocket.Receive(B,SocketFlags.None);
					FileToStore.Write(B,0,temp);
					toRead+=temp;
				}
				else
				{
					Thread.Sleep(100);
					timeout--;
				}
			}
			if (toRead<0)
			{
				try
				{
					FileToStore.Close();
				}
				catch
				{
					//timeout e poi eccezione close file
				}
				Code="408 Timeout (partial received)";
				return null;
			}
			else
			{
				FileToStore.Close();
				// The body was stored in RootDir+UrlForFile+"POST.txt". The method returns null on
				// every path, and only Code tells the outcome.
				Code="201 Created";
				return null;
			}
		}

		private long PutErrorInSocket()
		{
			return PutErrorInSocket(LogType.Error,null);
		}

		private long PutErrorInSocket(string logType, Exception e)
		{
			// Only one error page per request. ParseRequest clears the flag for each new request.
			if (!ResponseCodeSent)
			{
				ResponseCodeSent=true;
				AddLogLine(logType,e);
				string body=GenerateErrorPage()+"\r\n";
				// The body is "\r\n" (the end of the headers) + html + "\r\n". The length after
				// that first blank line is html + 2, which is body.Length - 2.
				CLength=body.Length-2;
				WriteCode();
				SetHeadersValues();
				SendFixHeaders();
				SendVarHeaders();
				return PutStringInSocket(body);
			}
			else
				return 0;
		}

		//metodo unico per mettere in socket dei messaggi intesi come stringhe
		private long PutStringInSocket(string msg)
		{
			byte[] bytes=CurrentEncoding.GetBytes(msg);
			try
			{
				// A disconnected socket or a failed send returns 0 and clears KeepAlive, so
				// ProcessRequest stops after this request. SentBytes is counted before Send.
				if ( CurrentSocket.Connected )
				{
					SentBytes+=(uint)bytes.Length;
					return ( CurrentSocket.Send ( bytes , 0 , bytes.GetLength ( 0 ) , SocketFlags.None ) );
				}
				else
				{
					//Caso di Broken Pipe
					KeepAlive=false;
					return 0;
				}
			}
			catch
			{
				KeepAlive=false;
				return 0;
			}
		}

		/*
		 * Genera un messaggio di errore formattato nel caso di server in errore
		 */
		private string GenerateErrorPage()
		{
			string msg="\r\n"; //header di scemenza senza \n\r non va nulla
			msg+="<html>\n<head><title>Webhouse Http Server - "+Code+"</title></head>\n";
			msg+="<body>\n<table cellspacing=15><tr><td><h1>Error</h1><h2>"+Code+"</h2><br><h4><font color=red>"+HttpUtility.HtmlEncode(Url)+"</font></h4><br></td></tr></table>\n<hr><br> Powered by <a href=http://webhouse.example>Webhouse Http Server</a>\n</body>\n</html>";
			return msg;
		}

		/*
		 * Verifica che il file richiesto esista e lo apre per la spedizione
		 */
		private bool CheckFileExist()
		{
			if ( File.Exists ( RootDir+UrlForFile ) )
			{
				if ( IsStaticFile ( UrlForFile ) )
					FileToSend=new FileStream(RootDir+UrlForFile,FileMode.Open,FileAccess.Read);
				else
				{
					//apre, esegue e chiude la pipe eseguendo PHP
					try
					{
						// The temp names include Name, so concurrent requests for the same script
						// do not share a file.
						Directory.CreateDirectory( CacheDir+(UrlForFile)+Name );
						StreamWriter s=File.CreateText ( CacheDir+(UrlForFile)+Name+".phptemp" );
						s.Write ( PHP.RunPHP ( RootDir , UrlForFile+Params ) );
						s.Close();
						FileToSend=new FileStream(CacheDir+(UrlForFile)+Name+".phptemp",FileMode.Open,FileAccess.Read);
					}
					catch (Exception e)
					{
						// If the PHP step fails, FileToSend is not set here. A null stream makes
						// the Length read below throw, and that is answered 500.
						DebugList.Add (e.Message+" - PHP file already parsed, using cached",LogType.Warning);
					}
				}
				try
				{
					//in fase di POST il length arriva sparato dal nulla
					if (!Request.StartsWith("POST"))
						CLength=FileToSend.Length;
				
					//spedisce tramite random access se nell'header arrivato ci sta un range
					UseHeaders();
					return true;
				}
				catch (Exception e)
				{
					Code="500 Internal Server Error";
					PutErrorInSocket(LogType.Error,e);
					return false;
				}
			}
			return false;
		}

		/*
		 * Verifica se il file è di tipo statico, o necessita di essere parserrato(come php)
		 */
		private bool IsStaticFile(string url)
		{
			foreach ( string s in DynExt )
				if ( url.EndsWith(s) )
					return false;
			return true;
		}

		/*
		 * Risponde con errore ai metodi non gestiti
		 */
		private void NotSupported()
		{
			//invia messaggio di 'funzione non implementata' al client
			Code="501 Not Implemented";
			PutErrorInSocket();
		}

		/*
		 * Da chiamare se la connessione va chiusa, evita chiusure scemme di socket di scemmi che il processor è terminato ma la sua socket no
		 */
		private void ShutDownConnetcion()
		{
			string stringer="";
			// OpenConnections is decremented only on the first call. AttemptedClose keeps repeated
			// calls from counting twice.
			if (AttemptedClose)
				stringer+=" Already";
			else
				OpenConnections--;
			AttemptedClose=true;

			if (CurrentSocket!=null)
			{
				if (CurrentSocket.Connected)
				{
					CurrentSocket.Shutdown(SocketShutdown.Both);
					CurrentSocket.Close();
					ReallyClosed=true;
				}
			}
			else
				stringer+=" and null";
			
			DebugList.Add("PROCESSOR         - ID="+Name+" Connection "+stringer+" Closed ("+OpenConnections+" open)",LogType.ExtendedInfo);
		}

		private string ChooseRoot()
		{
			//dalla lista dei siti, scegliarne uno da utilizzare. Aggiorna di conseguenza anche lo UrlForFile
			try
			{
				//solo se il serverlist è preimpostato e abilitato.
				if(LocalList==null)
					UrlForFile=Url;
				else
				{
					string vir=Url;
					vir=vir.TrimStart(new char[]{'/'});

					// virLen is measured after one leading '/' is trimmed, so Substring(virLen+1)
					// starts at the '/' after the segment: "/site/a.html" with Virtual "site"
					// gives "/a.html".
					int virLen=vir.IndexOf("/");
					if(virLen>-1)
						vir=vir.Substring(0,virLen);
					else
						vir="";

					foreach(Site s in LocalList)
					{
						// Disabled sites are skipped, even if their Virtual matches.
						if(s.Enabled==false)
							continue;
						string toComp=s.Virtual;
						if (toComp==vir)
						{
							RootDir=s.Root;
							UrlForFile=Url.Substring(virLen+1,Url.Length-virLen-1);
							return RootDir;
						}
					}
					//nessun sito con quel virtual: l'url intero dal primo sito
					RootDir=LocalList.GetSite(0).Root;
					UrlForFile=Url;
				}
			}
			catch
			{
				// After a failure the current RootDir is returned, and ParseRequest carries on
				// with it.
				Code="500 Internal Server Error";
				PutErrorInSocket();
			}
			return RootDir;
		}
		/////////////////////////////////////////
		//HANDLERS - GESTIONE DEI METODI HTTP   //////
		/////////////////////////////////////////
		private void Handle()
		{
			switch (Method.ToUpper())
			{
				case "GET":
					HandleGET();
					break;
				case "HEAD":
					HandleHEAD();
					break;
				case "POST":
					HandlePOST();
					break;
				default:
					NotSupported();
					break;
			}
		}
		
		/*
		 * Gestisce il metodo GET: legge un file dal file system, lo spedisce. Attenzione che il metodo legge la pagina senza mandarla in lettura
		 */
		private void HandleGET()
		{
			//stabilisce se mandare la pagina o no
			if (PrepareGETHEADResponse())
			{
				byte[] B=new byte[BufferSize];
				int cycleLen=0;
				// Example: range 100-199 gives 100.
				int length=(int)(OffsetEnd-OffsetStart+1); //il più uno serve perchè così si aggiustano gli offset (da 0 a l'ultima pos si hanno length+1 carinetti)

				//se si gestisce tramite l'uso del Random Access
				try
				{
					//ATTENZIONE!! MAI PIù SEEK COI BUFFER (= bug++;)
					FileToSend.Seek(OffsetStart,SeekOrigin.Begin);
					while ((cycleLen=FileToSend.Read(B,0,B.GetLength(0)))!=0)
					{
						SentBodyBytes+=cycleLen;
						length-=cycleLen;
						// Once the read goes past the range, only the part still owed is sent:
						// buffer 8000 and length 100 give length -7900 and cycleLen 100.
						if (length<0)
							cycleLen+=length;
						SentBytes+=(uint)cycleLen;
						CurrentSocket.Send(B,0,cycleLen,SocketFlags.None);
						if (length<0)
							break;
					}
					
					DebugList.Add("PROCESSOR         - ID="+Name+" - Body Sent",LogType.ExtendedInfo);
					FileToSend.Close();
				}
				catch(SocketException e)
				{
					Code="200 OK But connection unexpectedly remotely closed";
					PutErrorInSocket(LogType.Warning,e);
					FileToSend.Close();
				}
				catch(IOException e)
				{
					Code="500 Internal Server Error";
					PutErrorInSocket(LogType.Error,e);
					FileToSend.Close();
				}

				//pulisce l'eventuale mega file creato dal parser php
				try
				{
					if(!IsStaticFile(UrlForFile))
					{
						// The PHP output file and its directory are removed after sending.
						// Failures are ignored.
						File.Delete(CacheDir+UrlForFile+Name+".phptemp");
						Directory.Delete (CacheDir+(UrlForFile)+Name,true);
					}
				}
				catch
				{
				}
			}
			else
				//termina la trasmissione
				return;
		}

		private void HandleHEAD()
		{
			//spedisce gli stessi header di una GET, ma non spedisce il body. 3 lig
			if (PrepareGETHEADResponse())
				FileToSend.Close();
			else
				//termina la trasmissione
				return;
		}

		private void HandlePOST()
		{
			//la richiesta viene solitamente ricevuta dopo un \n\r\n; dove ci sarebbe lo spazio, seguido el POST

			//quindi se gli ipotetici dati da mandare in post non vanno trovati son ancora li in attesa di esser letti (ecchìè)
			ReadByte();
			CLength=2; //il corpo della risposta è solo il "\r\n" che segue
			if (PrepareGETHEADResponse())
				FileToSend.Close();
			// This is the 2-byte body counted by CLength. It is sent even after a 404 or 416 page.
			PutStringInSocket("\r\n");
		}

		/////////////////////////////////////////
		//METODI DI UTILITY COMUNI AI METHOD  ////
		/////////////////////////////////////////

		/*
		 * Prepara le intestazioni di restituzione del server per tutti i metodi HTTP 1.1 verso il client
		 */
		private bool PrepareGETHEADResponse()
		{
			//controlla che il file richiesto esista
			if ( !CheckFileExist ( ) )
			{
				Code="404 File not found";
				// A 404 always ends the connection after this request.
				KeepAlive=false;
				PutErrorInSocket(LogType.Warning,null);
				return false;
			}
			else
				if (OffsetStart<0 || OffsetStart>FileToSend.Length || OffsetEnd<0 
					|| OffsetEnd>=FileToSend.Length || OffsetStart>OffsetEnd)
			{
				Code="416 Requested Range Not Satisfiable";
				PutErrorInSocket();
				FileToSend.Close();
				return false;
			}
			else
			{
				// Order: status line, then header values from the final Code and KeepAlive, fixed
				// headers, table headers, and the blank line.
				WriteCode();
				SetHeadersValues();
				SendFixHeaders();
				SendVarHeaders();

				DebugList.Add("PROCESSOR         - ID="+Name+" - Header Sent",LogType.ExtendedInfo);

				PutStringInSocket("\r\n");
							
				return true;
			}
		}

		/*
		 * Header manager
		 */
		private void SendHeader(string name, string val)
		{
			PutStringInSocket( name+": "+ val+"\r\n" );
		}

		private void SetContentTypeH()
		{
			//imposta ma non spedisce il Content_Type header in base all'estensione del file richiesto
			string retVal="text/html";
			try
			{
				if ( Url.EndsWith ( ".gif" ) )
					retVal="image/gif";
				else
					if ( Url.EndsWith ( ".jpg" ) || Url.EndsWith ( ".jpeg" ) )
					retVal="image/jpeg";
				else
					if ( Url.EndsWith ( ".html" ) || Url.EndsWith ( ".htm" ) )
					retVal="text/html";
				else 
					if ( Url.EndsWith ( ".avi" ) || Url.EndsWith ( ".mpg" ) || 
					Url.EndsWith ( ".mpeg" ) || Url.EndsWith ( ".wmv" ) )
					retVal="video/x-msvideo";
				else
					if ( Url.EndsWith ( ".zip" ) )
					retVal="application/x-zip-compressed";
			}
			catch ( Exception e )
			{
				AddLogLine(LogType.Error,e);
			}

			ResHeadersTable["Content-Type"]=retVal;
		}
		private void SetRefererH()
		{
			// Set only for 2xx and 3xx codes.
			if (Code.StartsWith("2") || Code.StartsWith("3"))
				ResHeadersTable["Referer"]="http://"+GetHashVal(RecHeadersTable,"host")+Url;
		}
		private void SetRangesH()
		{
		}
		private void SetDatesH()
		{
			try
			{
				if ( FileToSend!=null )
					ResHeadersTable["Last-Modified"]=FormatData ( File.GetLastWriteTime(FileToSend.Name));
			}
			catch (Exception e)
			{
				DebugList.Add(e.ToString(),LogType.Error);
			}
			try
			{
				ResHeadersTable["Date"]=FormatData ( DateTime.Now );
			}
			catch (Exception e)
			{
				DebugList.Add(e.ToString(),LogType.Error);
			}
		}
		private void SetConnection()
		{
			string connection="Close";
			if (KeepAlive)
				connection="Keep-Alive";
			ResHeadersTable["Connection"]=connection;
		}
		/*
		 * Unformated date type implementation =
		 */
		private string FormatData ( DateTime unformatted )
		{
			DateTime unf=unformatted.ToUniversalTime();
			string[] months={"Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec"};

			// Built by hand as "ddd, dd MMM yyyy HH:mm:ss GMT" in UTC, with English day names from
			// the enum and the months table, whatever the culture.
			string day=unf.DayOfWeek.ToString().Substring(0,3),date=unf.Day.ToString("00")
		
			,month=months[unf.Month-1],year=unf.Year.ToString(),
				hour=unf.ToString("HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);
			string toRet=day+", "+date+" "+month+" "+year+" "+hour+" GMT";
			
			return toRet;
		}

		//////////////////////////////////////
		//OTHER METHODS
		//////////////////////////////////////
		/**
		 * Riunisce tutte le chiamate in un unica: va chiamata dopo che sono impostati i vari header
		 */
		private void SetHeadersValues()
		{
			// Must run after Code and KeepAlive are final, because Referer and Connection read
			// them.
			SetContentTypeH();
			SetDatesH();
			SetRefererH();		
			
			SetConnection();
		}

		/*
		 * Spedisce tutti i parametri di restituzione della-pagina-richiesta iniziali
		 */
		private void SendFixHeaders()
		{
			SendHeader("Server","WebhouseServer");
			SendHeader("Content-Length",CLength.ToString());
			SendHeader("Accept-Ranges","bytes");
		}
		/* 
		 * Itera sugli header da mandare nell'ordine in cui sono inseriti nella struttura dati
		 */
		private void SendVarHeaders()
		{
			// A Hashtable keeps no defined order, so these headers go out in any order.
			foreach (DictionaryEntry s in ResHeadersTable)
				SendHeader(s.Key.ToString(),s.Value.ToString());
		}

		//////////////////////////
		//PROPRIETY
		//////////////////////////

		private int OffalIndex
		{
			get
			{
				return OffalInd;
			}
			set
			{
				// Setting it at or past the end empties Offal and sets the index back to 0.
				if (Offal!=null)
					if (value>=Offal.Length)
				{
					OffalInd=0;
					Offal=new byte[0];
				}
					else
					OffalInd=value;
			}
		}

		public long GetID
		{
			get
			{
				return ID;
			}
		}

		public static ulong GetProcessedRequests
		{
			get
			{
				return ProcessedRequests;
			}
		}

		public static long GetProcNumb
		{
			get
			{
				return ProcID;
			}
		}

		public static ulong GetSentBytes
		{
			get
			{
				return SentBytes;
			}
		}
	}
}
