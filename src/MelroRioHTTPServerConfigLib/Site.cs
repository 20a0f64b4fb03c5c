namespace MelroRioHTTPServerConfigLib{
/// <summary>
/// a site of config.xml: it answers on IP:Port, under Virtual (the first path segment), from Root
/// </summary>
public class Site{
public string Name,IP,Port,Root,Virtual;
public bool Enabled;
}
}
