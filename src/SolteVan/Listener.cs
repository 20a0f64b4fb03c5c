/*
 * Accepts TCP connections on one IP endpoint and hands each one to a Processor running on its own
 * thread. InitListen must succeed before StartListen, which blocks its calling thread in the
 * accept loop until StopListen closes the socket and clears Continue. Messages collect in
 * DebugList, and the two drain methods empty it, returning either the message texts or the whole
 * entries. The site-list constructor takes the IP and port from the list's first site and passes
 * the joined roots as RootDir. A non-null LocalSites then selects the Processor constructor that
 * takes the site list.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.IO;
using MelroRioHTTPServerConfigLib;
using System.Windows.Forms;
namespace SolteVan{

/// <summary>
/// New Listener for pool not only cluster:
/// if it is called the new for pool uses a site list and it is initialized by LocalSites
/// </summary>
public class Listener{
private int Port;
private long ID;
private Socket ListenSocket;
private IPAddress ListenAddress;
private IPEndPoint ListenIPE;
private Logger DebugList;
private string RootDir;
private bool Continue;
private bool Stopped;
private static int ListenerID;
private MelroRioHTTPServerConfigLib.SiteList LocalSites;


/// <summary>
/// constructor from site list
/// </summary>
/// <param name="sl"></param>
public Listener(SiteList sl):this(sl.GetSite(0).IP,int.Parse(sl.GetSite(0).Port),sl.Roots()){	
// Set after the chained constructor has run; StartListen tests it to choose which Processor
// constructor to use.
LocalSites=sl;
}


public Listener(string ip,int port,string rootDir){
// The static counter hands out IDs in creation order, so the first listener gets 0 and the next
// gets 1.
ID=ListenerID++;
RootDir=rootDir;
DebugList=new Logger(Logger.LogPath+"/Log");
ListenSocket=null;
ListenAddress=IPAddress.Parse(ip);
Port=port;
ListenIPE=new IPEndPoint(ListenAddress,Port);
Continue=true;
Stopped=true;
DebugList.Add(ID+"###################################################################################################",LogType.Info);
DebugList.Add(ID+"#################################FenteRex HTTP Server##############################################",LogType.Info);
DebugList.Add(ID+"Root(s)="+RootDir,LogType.Info);
DebugList.Add("IP="+ip,LogType.Info);
DebugList.Add("Port="+port,LogType.Info);
DebugList.Add("LISTENER"+ID+"          - Listener Created",LogType.Info);
}

/// <summary>
/// inits listening logs done of DebugList, all errors are deleted!,extended info moved
/// </summary>
/// <returns></returns>
public bool InitListen(){
string TmpListenError;
try{
ListenSocket=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
DebugList.Add("LISTENER"+ID+"          - Socket Created",LogType.Info);
ListenSocket.Bind(ListenIPE);
DebugList.Add("LISTENER"+ID+"          - Socket Bind to "+ListenIPE.ToString(),LogType.Info);

ListenSocket.Blocking=true;
ListenSocket.Listen(200);//200 listen queue, since this should be a low loaded socket
DebugList.Add("LISTENER"+ID+"          - Socket Ready to start listening",LogType.Info);
return true;
}
catch{
// Any failure while creating, binding or listening lands here: the error is logged, shown through
// Util.Error, and false is returned so that no accept loop gets started.
TmpListenError="Unable to open socket on "+ListenIPE.ToString()+", socket maybe already in use. RUN CONFIGURE UTLITY! Shutting down server...";
DebugList.Add("LISTENER"+ID+"          - "+TmpListenError,LogType.Error);
Util.Error(TmpListenError);
return false;
}

}//end init listen
public void StartListen(){
Socket sock=null;
DebugList.Add("LISTENER"+ID+"          - Socket Ready and Waiting Connections...",LogType.Info);
DebugList.Add("###################################################################################################",LogType.Info);
Stopped=false;
// Closing the socket in StopListen makes the blocked Accept throw; the catch below logs that error
// before the loop checks Continue again.
while(Continue){
try{
sock=ListenSocket.Accept();
// Counted for every accepted socket, before any Processor exists for it.
Processor.OpenConnections++;
DebugList.Add("LISTENER"+ID+"         - New Connection Accepted (ID="+ID+", "+Processor.OpenConnections+" Currently Open)",LogType.ExtendedInfo);
Processor processor;
if(LocalSites==null)
processor=new Processor(sock,DebugList,ID,RootDir);
else
processor=new Processor(sock,DebugList,ID,LocalSites);//pool constr
ThreadStart ts=new ThreadStart(processor.ProcessRequest);
Thread t=new Thread(ts);
// For listener 2 and processor 7, the thread is named L2_P7.
t.Name="L"+ID+"_P"+processor.GetID; //thread name
t.Start();
}catch(Exception e){
DebugList.Add("LISTENER"+ID+"          - Error Accepting Connection: "+e.ToString(),LogType.Error);
}
}//end while
Stopped=true;
}
public Logger GetDebugInfo(){
return DebugList;
}
public ArrayList GetAndClearDebugInfo(){
ArrayList ris=new ArrayList();
foreach(LogEntry le in DebugList.GetAndCleanAllNew())
ris.Add(le.Msg);
return ris;
}

/// <summary>
/// Unlike GetAndClearDebugInfo, this keeps whole LogEntry objects so that callers can filter them
/// by type.
/// </summary>
public ArrayList GetAndClearDebugInfoLog(){
ArrayList ris=new ArrayList();
foreach(LogEntry le in DebugList.GetAndCleanAllNew())
ris.Add(le);

return ris;

}
public int StopListen(){
ListenSocket.Close();
Continue=false;
return 1;
}

public long GetID{ 			get{return ID;}		}
public bool SocketListening{ 	get{return Stopped;}}
}//end Listener


}
