using System.Collections;
namespace MelroRioHTTPServerConfigLib{
/// <summary>
/// the sites on one IP:Port, in the order of config.xml
/// </summary>
public class SiteList:ArrayList{
public Site GetSite(int i){
return (Site)this[i];
}
public string Roots(){
string ris="";
foreach(Site s in this)
ris+=s.Root+";";
return ris;
}
}
}
