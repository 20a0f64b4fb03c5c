/*
 * Loads the XML config into public settings and a Site list, then groups those sites by IP and
 * Port; LoadConfig must run first, and each call appends to the list.
 */
using System.Collections;
using System.IO;
using System.Xml;
namespace MelroRioHTTPServerConfigLib{
/// <summary>
/// reads config.xml; relative paths are taken from the config's folder
/// </summary>
public class ConfigLib{
private string ConfigPath,ConfigFile;
private ArrayList Sites=new ArrayList();
public string PHPExePath,LogPath,MonitorIP,MonitorPort;
public ConfigLib(string path,string file){
ConfigPath=path;
ConfigFile=file;
}
public void LoadConfig(){
XmlDocument doc=new XmlDocument();
doc.Load(Path.Combine(ConfigPath,ConfigFile));
XmlElement conf=doc.DocumentElement;
PHPExePath=conf["PHPExePath"].InnerText;
// Relative LogPath and Root values resolve against ConfigPath, e.g. "log" under C:\srv gives
// C:\srv\log; PHPExePath is kept as written.
LogPath=Path.GetFullPath(Path.Combine(ConfigPath,conf["LogPath"].InnerText));
MonitorIP=conf["MonitorIP"].InnerText;
MonitorPort=conf["MonitorPort"].InnerText;
foreach(XmlElement e in conf.GetElementsByTagName("Site")){
Site s=new Site();
s.Name=e.GetAttribute("Name");
s.IP=e.GetAttribute("IP");
s.Port=e.GetAttribute("Port");
s.Root=Path.GetFullPath(Path.Combine(ConfigPath,e.GetAttribute("Root")));
s.Virtual=e.GetAttribute("Virtual");
s.Enabled=bool.Parse(e.GetAttribute("Enabled"));
Sites.Add(s);
}
}
/// <summary>
/// one SiteList for each IP:Port, in the order of the file
/// </summary>
public ArrayList GetSitesGroupedByEndPoint(){
ArrayList ris=new ArrayList();
Hashtable lists=new Hashtable();
foreach(Site s in Sites){
string key=s.IP+":"+s.Port;
// Only a key's first site creates its SiteList and adds it to ris, so the groups keep
// first-appearance order.
if(lists[key]==null)
ris.Add(lists[key]=new SiteList());
((SiteList)lists[key]).Add(s);
}
return ris;
}
}
}
