/*
 * Holds one log message and its type string, as queued by Logger.Add.
 */
namespace MelroRioHTTPServerConfigLib{
public class LogEntry{
public string Msg;
public string Type;
public LogEntry(string msg,string type){
Msg=msg;
Type=type;
}
}
}
