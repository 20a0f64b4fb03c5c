namespace MelroRioHTTPServerConfigLib{
/// <summary>
/// the log types, strings so they can be compared with == and passed as logType
/// </summary>
public class LogType{
public const string Info="Info";
public const string ExtendedInfo="ExtendedInfo";
public const string Warning="Warning";
public const string Error="Error";
}
}
