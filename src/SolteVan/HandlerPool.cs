using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using MelroRioHTTPServerConfigLib;
namespace SolteVan{
/// <summary>
/// Owns one WebServerHandler per IP:port endpoint, keyed "IP:Port" in Handlers, plus the thread
/// that accepts remote monitor clients.
/// </summary>
public class HandlerPool{
private Hashtable Handlers;
private Control Info;
private ConfigLib Config;
private Logger Log;
private bool IsRemoteMonitorListenerRunning;
private bool IsPoolRunning;
private Socket ListenSocket;
private Thread MonitorListener;
ArrayList MonitorServers=new ArrayList();
public HandlerPool():this(null){}
public HandlerPool(Control c){
IsPoolRunning=false;
IsRemoteMonitorListenerRunning=false;
Handlers=new Hashtable();
Info=c;
Log=new Logger(Application.StartupPath+"/log/","Pool",2000000);
Log.StartLogger();
Log.Add(@"###################################################################################",LogType.Info);
Log.Add(@"      FenteRex HTTP Server starting...",LogType.Info);
Log.Add(@"Pool: Handler Pool Created",LogType.Info);
Log.GetAndCleanAllNew();
}

/// <summary>
/// Loads a pool from a config file, the params are default
/// </summary>
public int LoadPool(){
return LoadPool(Application.StartupPath,"config.xml");
}
/// <summary>
/// Loads a pool from a config file and sets the params
/// </summary>
/// <param name="path"></param>
/// <param name="file"></param>
public int LoadPool(string path,string file){
//load config with my lib
Log.Add("Pool - Loading Config...",LogType.Info);
Log.GetAndCleanAllNew();
Config=new ConfigLib(path,file);
Config.LoadConfig();
Log.Add("Pool - ...Config Loaded",LogType.Info);
Log.GetAndCleanAllNew();
Log.Add("Pool - Applying config...",LogType.Info);

Log.GetAndCleanAllNew();

Log.Add("Pool - Setting PHP Cgi to "+Config.PHPExePath,LogType.Info);
if(File.Exists(Config.PHPExePath)==false)
Log.Add("Pool - PHP Cgi "+Config.PHPExePath+" NOT FOUND!!!",LogType.Error);
Log.Add("Pool - Setting LogPath to "+Config.LogPath,LogType.Info);
if(Directory.Exists(Config.LogPath)==false)
Log.Add("Pool - LogPath "+Config.LogPath+" inexistant, created",LogType.Warning);
Log.GetAndCleanAllNew();
// here set some pool data
PHP.PHPExePath=Config.PHPExePath;
Logger.LogPath=Config.LogPath;

int pool=0;
int site=0;
// Each SiteList holds the sites sharing one endpoint, so the handler key comes from its first
// site. If two lists gave the same key, the Hashtable indexer would replace the earlier handler.
foreach(SiteList sl in Config.GetSitesGroupedByEndPoint())
{
foreach(Site s in sl){
Log.Add("Pool - Site "+site+" added to pool "+pool+": "+s.Name+" "+s.IP+" "+s.Port+" "+s.Root+" "+s.Virtual+" "+s.Enabled,LogType.Info);
site++;
}
Log.Add("Pool - Added "+site+" sites to Pool "+pool,LogType.Info);
pool++;
// Reset so the next pool's site count starts at zero.
site=0;
if(Info==null)
Handlers[sl.GetSite(0).IP+":"+sl.GetSite(0).Port]=new WebServerHandler(sl);
else
Handlers[sl.GetSite(0).IP+":"+sl.GetSite(0).Port]=new WebServerHandler(Info,sl);
}
Log.Add("Pool - "+pool+" pool(s) added",LogType.Info);
Log.Add("Pool - ...config applied",LogType.Info);

Log.GetAndCleanAllNew();
// Always returns 1; missing PHP or log paths are only logged.
return 1;
}
/// <summary>
/// Starts the pool (handlers) if not already started
/// </summary>
public bool StartPool(){
bool ris=false;
//threaded for each site group start
if(!IsPoolRunning){
foreach(DictionaryEntry p in Handlers){
try{
Log.Add("Pool - Handler "+p.Key.ToString()+" Starting...",LogType.Info);
Log.GetAndCleanAllNew();
((WebServerHandler)p.Value).Init();
((WebServerHandler)p.Value).Start();
Log.Add("Pool - ..."+p.Key.ToString()+"  Handler Started",LogType.Info);
Log.GetAndCleanAllNew();
ris=true;
}catch(Exception e){
Log.Add("Pool - "+p.Key.ToString()+" "+e.ToString(),LogType.Error);
}
}
}//end if pool is not running
// Set even when every handler failed. StartRemoteMonitorListener keeps its own guard, so calling
// StartPool again starts no second listener.
IsPoolRunning=true;
StartRemoteMonitorListener();
return ris;
}
/// <summary>
/// Stops the pool if not already stopped
/// </summary>
public int StopPool(){
Log.Add("      FenteRex HTTP Server stopping...",LogType.Info);


// An exception from one handler is logged and does not keep the others from stopping.
foreach(DictionaryEntry p in Handlers){
try{
Log.Add("Pool - "+p.Key.ToString()+" Stopping...",LogType.Info);
Log.GetAndCleanAllNew();
if(((WebServerHandler)p.Value).Stop()){
Log.Add("Pool - ..."+p.Key.ToString()+" Stopped",LogType.Info);
Log.GetAndCleanAllNew();
}
}catch(Exception e){
Log.Add("Pool - "+e.ToString(),LogType.Error);
}
}
StopRemoteMonitorListenerAndServers();
Log.Add("Pool - Requests served: "+Processor.GetProcessedRequests,LogType.Info);
Log.Add("Pool - Processors created: "+Processor.GetProcNumb,LogType.Info);
Log.Add("Pool - Average requests served by 1 processor (Keep-Alive usage): "+WebServerHandler.GetRequestsForEachConnection,LogType.Info);
Log.Add("Pool - Total sent bytes: "+Processor.GetSentBytes,LogType.Info);
Log.GetAndCleanAllNew();
Log.Add("      ...FenteRex HTTP Server stopped",LogType.Info);
Log.GetAndCleanAllNew();
IsPoolRunning=false;
return 1;
}

/// <summary>
/// Stops the remote monitor listener and all the servers
/// </summary>
public void StopRemoteMonitorListenerAndServers(){
// Closing the socket makes the blocking Accept in RemoteMonitorListener throw a SocketException,
// which that loop ignores.
if(this.ListenSocket!=null)
ListenSocket.Close();
IsRemoteMonitorListenerRunning=false; //the thread ends by itself: Abort crashes Mono
//now the servers
StopMonitorServers();
Log.Add("Pool - Monitor Listener stoppedd",LogType.Info);
Log.GetAndCleanAllNew();
}
public void StopMonitorServers(){
foreach(RemoteMonitorHandler r in MonitorServers){
r.StopServing();
Log.Add("Pool - Monitor Server stoppedd",LogType.Info);
Log.GetAndCleanAllNew();
}
}
/// <summary>
/// Starts the remote monitor listeners  so the pool monitor program can connect
/// </summary>
public void StartRemoteMonitorListener(){

if(!IsRemoteMonitorListenerRunning){
ThreadStart ts=new ThreadStart(RemoteMonitorListener);
this.MonitorListener=new Thread(ts);
this.MonitorListener.Name="MonitorListener Thread";
IsRemoteMonitorListenerRunning=true; //before the thread, that loops while it is true
MonitorListener.Start();
}

}
/// <summary>
/// Allows a remote connection via tcp on the monitor socket
/// The class does not care about the communication protocol used on the monitor port
/// </summary>
public void RemoteMonitorListener(){
Log.Add("Pool - Starting Monitor Listener...",LogType.Info);
//Create Socket
ListenSocket=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);

IPEndPoint localIPE; //ip and port where to bind the socket
try{
localIPE=new IPEndPoint(
IPAddress.Parse(Config.MonitorIP),
int.Parse(Config.MonitorPort));
ListenSocket.Bind(localIPE);//bind socket
Log.Add("Pool - Monitor Listener Socket bound to "+localIPE.ToString(),LogType.Info);
}catch{
Log.Add("Pool - Socket Already Bound",LogType.Warning);
}
try{
ListenSocket.Blocking=true; //better always better.
ListenSocket.Listen(200); //200 listen queue, since this should be a low loaded socket
}catch(Exception e){
Log.Add("Pool - Socket Error "+e.Message,LogType.Error);
}
Log.Add("Pool - ...Monitor Listener started",LogType.Info);
Log.GetAndCleanAllNew(); //first print

// err grows on every pass, accepted or not, so other errors are logged only during the first four
// passes and the notice below only once, at pass 5.
ulong err=0; // socket exception counter
while(IsRemoteMonitorListenerRunning){
Socket sock=null;
err++;
try{
sock=ListenSocket.Accept();
Log.Add("Pool - Accepted Monitor Client from "+sock.RemoteEndPoint.ToString(),LogType.Info);
Log.GetAndCleanAllNew();

// The handler gets the live Handlers table, not a copy.
RemoteMonitorHandler rmh=new RemoteMonitorHandler(sock,Handlers);
rmh.StartServerMonitor();

rmh.StartReceiving();
// Kept here so StopMonitorServers can stop every accepted client.
MonitorServers.Add(rmh);
}catch(SocketException){//Closed Listen Socket
} // for kind socket close
catch(Exception e){ // every thing else
if(err<5){
Log.Add("Pool - Socket error "+e.Message,LogType.Info);
Log.GetAndCleanAllNew();
}
if(err==5) {
Log.Add("Pool - Too many socket errors "+e.Message,LogType.Info);
Log.Add("Pool - Logging this event disabled",LogType.Info);
Log.GetAndCleanAllNew();
}
}//end catch
// After the socket is closed and the flag cleared, the loop ends after this 4 s pause.
Thread.Sleep(4000);
}// end cycle
}// end starter thread
}//end of poll class
}//end namespace
