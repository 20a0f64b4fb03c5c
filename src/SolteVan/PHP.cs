/*
 * Runs the PHP executable on a script and returns its standard output. A watchdog thread kills the
 * process if it is still running after TimeOut seconds, which is 25 by default.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Text;
namespace SolteVan{
public class PHP{
Process P;
static int ID;
public static string PHPExePath;
public static string PHPIniPath;
public int TimeOut;
//constructor
public PHP(Process p){
ID++;
P=p;
TimeOut=25;
}
public void RunProcess(){
ThreadStart ts=new ThreadStart(CheckForEnd);
Thread t=new Thread(ts);
t.Name="Killer"+ID;
P.Start();
t.Start();
}
private void CheckForEnd(){
// Polls once a second, so the process gets at most about TimeOut seconds to finish.
for(int i=0;P.HasExited==false && i<TimeOut;i++)
Thread.Sleep(1000);
if(!P.HasExited)
P.Kill();
}
public static string RunPHP(string root,string url){

int i;
string input=""; //the input is the request for a php page after the ? char
// A ? at index 0 is not split off. For /a.php?x=1&y=2, input becomes ?x=1&y=2, and the
// replacements below turn it into " x=1 y=2".
if((i=url.IndexOf("?"))>0){ //there's a ? input
input=url.Substring(i);
url=url.Substring(0,i); //strips input from url
}
if(PHPExePath==null || PHPExePath=="")
PHPExePath="php.exe ";
if(PHPIniPath==null || PHPIniPath=="")
PHPIniPath="php.ini ";
input=input.Replace(" ","+");
input=input.Replace("&"," ");
input=input.Replace("?"," ");

Process p=new Process();
string file=root+url;
file=file.Replace("\"","");
if(file.IndexOf(" ")>-1)
file="\""+file+"\"";

p.StartInfo.WorkingDirectory=Application.StartupPath;


p.StartInfo.FileName=PHPExePath;
p.StartInfo.Arguments=" -q -c "+PHPIniPath+" "+file+" "+input;

p.StartInfo.RedirectStandardOutput=true;
p.StartInfo.UseShellExecute=false;
p.StartInfo.CreateNoWindow=true;
p.StartInfo.WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden;

PHP php=new PHP(p);
php.RunProcess();


// Reading to the end blocks until the process closes its output, either by exiting or by being
// killed.
StreamReader sr=new StreamReader(p.StandardOutput.BaseStream,System.Text.Encoding.UTF8);
return sr.ReadToEnd();
//end of run php
}
}
}
