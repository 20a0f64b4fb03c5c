using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
namespace MelroRioHTTPServerConfigLib{
/// <summary>
/// collects the log entries; GetAndCleanAllNew hands back the new ones and writes them to path/name.log,
/// started anew when it would pass maxSize
/// </summary>
public class Logger{
public static string LogPath=Application.StartupPath+"/log";
private static object FileLock=new object();
private ArrayList NewEntries=new ArrayList();
private string Dir,FileName;
private int MaxSize;
public Logger(string path):this(Path.GetDirectoryName(path),Path.GetFileName(path),2000000){}
public Logger(string path,string name,int maxSize){
Dir=path;
FileName=Path.Combine(path,name+".log");
MaxSize=maxSize;
}
public void StartLogger(){
Directory.CreateDirectory(Dir);
}
public void Add(string msg,string type){
lock(NewEntries)
NewEntries.Add(new LogEntry(msg,type));
}
public ArrayList GetAndCleanAllNew(){
ArrayList ris;
lock(NewEntries){
ris=(ArrayList)NewEntries.Clone();
NewEntries.Clear();
}
string text="";
foreach(LogEntry le in ris)
text+=DateTime.Now+" - "+le.Type+" - "+le.Msg+Environment.NewLine;
if(ris.Count>0) //the Check threads call it every 2 seconds, mostly with nothing new
lock(FileLock){
StartLogger();
FileInfo fi=new FileInfo(FileName);
if(fi.Exists && fi.Length+text.Length>MaxSize)
fi.Delete();
File.AppendAllText(FileName,text);
}
return ris;
}
}
}
