/*
 * Static, mutable marker strings shared across the program; RemoteMonitor sends StopHandlers
 * framed when disconnecting and treats a received StopHandlers message as the server ending the
 * session.
 */
namespace SolteVan
{
	/// <summary>
	/// Summary description for MSGTag.
	/// </summary>
	public class MSGTag
	{
		public static string Begin="MSG_Begin";
		public static string End="MSG_End";

		//output Debug only
		public static string StopHandlers="MSG_Stop";
		public static string StartHandlers="MSG_Start";

		public static string ConnectionStop="sperochenessunoscrivaunacosadelgenereAAaaaaaaa!\n\r";

		public static string UserName="se ricevi questo il testo dopo è il nome utente";
		public MSGTag()
		{

		}
	}
}
