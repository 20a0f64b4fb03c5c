using System;
using System.Collections;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using MelroRioHTTPServerConfigLib;
namespace SolteVan{
public class WebServerHandler{
private Listener MainListProcess;
private MelroRioHTTPServerConfigLib.SiteList LocalSites;
private bool Continue;
private bool Stopped;
private bool UpdateInfo;
private string root;
private Control Info; //I want polymorphysm
private Thread CheckThread;
private Thread ListenerThread;
private ArrayList RemoteInfoStore=new ArrayList(1000);
public bool RemoteConnected; //tells that a remote client has a thread here
/// <summary>
/// Static, so it is shared by every handler and rewritten by each Check loop. The division is in
/// float, so a zero process count gives infinity or NaN instead of throwing.
/// </summary>
protected static float RequestsForEachConnection;
//########################################
//###########CONSTRUCTORS#################

public WebServerHandler(Control c,MelroRioHTTPServerConfigLib.SiteList local){
Info=c;
UpdateInfo=true;
LocalSites=local;
}
public WebServerHandler(MelroRioHTTPServerConfigLib.SiteList local){
UpdateInfo=false;
LocalSites=local;
}
public WebServerHandler(Control c){
Info=c;
UpdateInfo=true;
LocalSites=null;
}
public WebServerHandler(){
UpdateInfo=false;
LocalSites=null;
}
//###########END CONSTRUCTORS#################
//########################################

public void Init(){
}

//########################################
//###########START SERVER FUNCTIONS#######
public bool Start(){
// Set before anything can fail, so a Stop after a failed Start does not wait for a Check thread
// that never ran.
Stopped=true;
//reading settings
string ip="";
string port="";
if(LocalSites==null){ //cluster usage
try{
// settings.txt holds three lines in this order: IP, port, root folder.
StreamReader sr=File.OpenText(Application.StartupPath+"/settings.txt");
ip=sr.ReadLine();
port=sr.ReadLine();
root=sr.ReadLine();
sr.Close();
}catch{
Util.Error("Warning: invalid config.xml or settings.txt. Execution will continue, but may led to umpredictable results");
}
MainListProcess=new Listener(ip,int.Parse(port),root);
}else //pool usage
MainListProcess=new Listener(LocalSites);
if(MainListProcess.InitListen()){
Continue=true;
Stopped=false;
ThreadStart  tmpts=new ThreadStart (MainListProcess.StartListen);
ListenerThread=new Thread(tmpts);
ListenerThread.Name="Listener"+MainListProcess.GetID;
ListenerThread.Start();
ThreadStart ts=new ThreadStart(Check);
CheckThread=new Thread(ts);
CheckThread.Name="Check Thread for Listener "+MainListProcess.GetID;
CheckThread.Start();
return true;
}
else
return false;
}
public bool Stop(){
bool ris=false;
Continue=false;
try{
if(!Stopped){ //first try to stop a process that has been started
MainListProcess.StopListen(); //the listener thread ends by itself once its socket is closed (Abort crashes Mono)
ris=true;
}

}catch{
// A throwing StopListen marks the handler stopped, so the wait below is skipped and Stop returns
// false.
Util.Error("Already stopped");
Stopped=true;
}
// Stopped turns true only when Check leaves its loop, which can take one 2-second sleep after
// Continue is cleared. After 5 seconds Stop returns anyway.
for(byte i=5;!Stopped && i>0;i--) //wait a 5 secs for all threads to end
Thread.Sleep(1000);
return ris;
} //end stop 
//########################################
//###########END SERVER FUNCTIONS#########

private void Check(){
// Runs every 2 seconds until Stop clears Continue.
while(Continue){
//the Processes have to count how many requests they have served on each connection
RequestsForEachConnection=(float)Processor.GetProcessedRequests/(float)Processor.GetProcNumb;

//moving new infos on store array
ArrayList AInfo=MainListProcess.GetAndClearDebugInfoLog();

// Keeps at most the newest 10000 entries between reads, dropping the oldest.
lock(RemoteInfoStore){ //the monitor threads read and clear it
RemoteInfoStore.AddRange(AInfo); //for remote monitoring

//trying to limit RemoteInfoStore array
if(RemoteInfoStore.Count>10000)
RemoteInfoStore.RemoveRange(0,RemoteInfoStore.Count-10000);
}

if(UpdateInfo){
try{
// A control that is not a ListBox gives null here. The NullReferenceException lands in the catch,
// which turns list updates off for good.
ListBox LBControl=Info as ListBox;
MethodInvoker show=delegate{ //in the thread of the control, without waiting for it
foreach(LogEntry st in AInfo)
LBControl.Items.Add(st.Msg);
if(AInfo.Count != 0)
LBControl.SetSelected(LBControl.Items.Count-1,true);
LBControl.Update();
};
if(LBControl.InvokeRequired)
LBControl.BeginInvoke(show);
else
show();
}catch{
MessageBox.Show("Unable to refresh Info control, only file logs available in "+root+"/log/");
UpdateInfo=false;
}
}
Thread.Sleep(2000);
} //end cycle
Stopped=true;
}
/// <summary>
/// foolish function that tells you if the log type is to consider in deleting
/// </summary>
/// <param name="logTypeEntry"></param>
/// <param name="logTypeMin"></param>
/// <returns></returns>
private bool IsToConsider (string logTypeEntry,string logTypeMin){
// Levels rank ExtendedInfo < Info < Warning < Error, and an entry passes when its level is at
// least the minimum. For example, Info with minimum Warning fails and Error always passes. Types
// not listed pass.
if(logTypeEntry==logTypeMin) //all right to consider
return true;
else if(logTypeEntry == LogType.ExtendedInfo && logTypeMin != LogType.ExtendedInfo) //min is normal
return false;
else if(logTypeEntry == LogType.Info && (logTypeMin == LogType.Warning || logTypeMin == LogType.Error))
return false;
else if(logTypeEntry == LogType.Warning && logTypeMin == LogType.Error)
return false;
else
return true;
}
/// <summary>
/// The minimum ExtendedInfo lets every entry through.
/// </summary>
public ArrayList GetInfoStore(){
return GetInfoStore(LogType.ExtendedInfo);
}

/// <summary>
/// Returns the messages at or above logType and empties the store, filtered-out entries included.
/// So each entry reaches only the first reader to ask.
/// </summary>
public ArrayList GetInfoStore(string logType){
ArrayList tmpAL=new ArrayList();
lock(RemoteInfoStore){
foreach(LogEntry le in RemoteInfoStore) {
if(IsToConsider(le.Type,logType))
tmpAL.Add(le.Msg);
}
RemoteInfoStore.Clear();
}
return tmpAL;
}


//able to read but not to write!
public ArrayList InfoStore{get {return GetInfoStore(); }}
public static float GetRequestsForEachConnection{get{return RequestsForEachConnection;}}


}//end class Web server handler
}//end namespace
