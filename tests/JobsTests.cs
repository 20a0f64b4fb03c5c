/*
 * Runs each job through a real HandlerPool over loopback TCP. Every test builds a TestServer: a
 * temporary folder with three site folders and a config.xml naming two free ports, then a loaded
 * and started pool. Ask sends raw HTTP text and returns everything until the server closes, and
 * the tests check that text, a ListBox, or the log files. WaitFor polls for results the server
 * produces on its own threads. Dispose stops the pool before deleting the folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SolteVan.Tests
{
	/// <summary>
	/// One test a job of ../shared/JOBS.md, through HandlerPool as the program joins it, on loopback ports of its own
	/// </summary>
	public class JobsTests
	{
		/// <summary>
		/// Pool.log sits under the exe folder, is shared by every test and is never removed, so
		/// checks on it look for text carrying this test's own port or folder.
		/// </summary>
		static string PoolLog=Application.StartupPath+"/log/Pool.log";

		static int FreePort()
		{
			// Port 0 lets the OS pick a free port, and stopping the listener releases it so the
			// pool can bind it.
			TcpListener l=new TcpListener(IPAddress.Loopback,0);
			l.Start();
			int port=((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		// a pool on its own ports: site main (Virtual ""), site two (Virtual "two") and the disabled site off
		class TestServer:IDisposable
		{
			/// <summary>
			/// A random folder name keeps each TestServer's sites and logs apart from other tests.
			/// </summary>
			public string Dir=Path.Combine(Path.GetTempPath(),Path.GetRandomFileName());
			public int Port=FreePort(),MonitorPort=FreePort();
			public HandlerPool Pool;

			public TestServer(ListBox info=null)
			{
				Directory.CreateDirectory(Dir+"/main/sub");
				Directory.CreateDirectory(Dir+"/two");
				Directory.CreateDirectory(Dir+"/off");
				// "<p>main index</p>" is 17 characters, the Content-Length and range totals the
				// tests expect.
				File.WriteAllText(Dir+"/main/index.html","<p>main index</p>");
				File.WriteAllText(Dir+"/main/sub/page.html","<p>sub page</p>");
				File.WriteAllText(Dir+"/two/pic.gif","GIF89a");
				File.WriteAllText(Dir+"/off/index.html","<p>off index</p>");
				// All three sites share IP and Port, so they form one list with main (Virtual "")
				// first; LogPath "logs" ends up under Dir, as
				// LogsGoUnderTheExeFolderAndTheConfiguredLogPath checks.
				File.WriteAllText(Dir+"/config.xml","<Config><PHPExePath>/usr/bin/php-cgi</PHPExePath><LogPath>logs</LogPath><MonitorIP>127.0.0.1</MonitorIP>"
					+"<MonitorPort>"+MonitorPort+"</MonitorPort>"+Site("main","","true")+Site("two","two","true")+Site("off","off","false")+"</Config>");
				Pool=new HandlerPool(info);
				Pool.LoadPool(Dir,"config.xml");
				Pool.StartPool();
			}

			string Site(string root,string vir,string enabled)
			{
				// Name and Root are both the folder name.
				return "<Site Name=\""+root+"\" IP=\"127.0.0.1\" Port=\""+Port+"\" Root=\""+root+"\" Virtual=\""+vir+"\" Enabled=\""+enabled+"\"/>";
			}

			public void Dispose()
			{
				// StopPoolClosesThePortsAndLogsTheTotals has already called StopPool, so there it
				// runs a second time.
				Pool.StopPool();
				Directory.Delete(Dir,true);
			}
		}

		// sends the request and reads the answer until the server closes the connection
		static string Ask(int port,string request)
		{
			using (TcpClient c=new TcpClient("127.0.0.1",port))
			{
				// With a 20000 ms timeout a server that never closes makes ReadToEnd throw instead
				// of hanging, so the last request sent must end the connection.
				c.ReceiveTimeout=20000;
				byte[] b=Encoding.UTF8.GetBytes(request);
				c.GetStream().Write(b,0,b.Length);
				return new StreamReader(c.GetStream()).ReadToEnd();
			}
		}

		static void WaitFor(Func<bool> condition)
		{
			// Up to 200 tries 100 ms apart, about 20 seconds; the final Assert checks once more,
			// so a condition met during the last sleep still passes.
			for (int i=0;i<200 && !condition();i++)
				Thread.Sleep(100);
			Assert.True(condition());
		}

		// reads a log file that the server may be writing
		static string ReadLog(string file)
		{
			if (!File.Exists(file))
				return "";
			// FileShare.ReadWrite lets the open succeed while the logger may hold the file for
			// appending.
			using (StreamReader r=new StreamReader(new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)))
				return r.ReadToEnd();
		}

		static bool Shows(ListBox lb,string text)
		{
			for (int i=0;i<lb.Items.Count;i++)
				if (lb.Items[i].ToString().Contains(text))
					return true;
			return false;
		}

		[Fact]
		public void StartShowsTheServedRequestInTheInfoListBox()
		{
			ListBox info=new ListBox();
			using (TestServer t=new TestServer(info))
			{
				// Ask returns when the answer is complete, but the ListBox line may come later,
				// hence WaitFor.
				Ask(t.Port,"GET /index.html HTTP/1.1\r\n\r\n");
				WaitFor(()=>Shows(info,"200 OK GET /index.html"));
			}
		}

		[Fact]
		public void GetServesRootSubFolderAndVirtualSiteOnOneKeepAliveConnection()
		{
			using (TestServer t=new TestServer())
			{
				// en-US writes times as "1:05:03 PM", so the Date and Last-Modified matches below
				// only pass if those headers ignore the thread culture; null restores the default
				// for later tests.
				CultureInfo.DefaultThreadCurrentCulture=new CultureInfo("en-US"); // 12-hour times
				// The first two requests keep the connection alive and the third does not, so the
				// server closes after three answers; splitting on "HTTP/1.1 " leaves one part per
				// answer, each starting at its status.
				string[] answers=Ask(t.Port,"GET /index.html HTTP/1.1\r\nConnection: keep-alive\r\n\r\n"
					+"GET /sub/page.html HTTP/1.1\r\nConnection: keep-alive\r\n\r\n"
					+"GET /two/pic.gif HTTP/1.1\r\n\r\n").Split(new string[]{"HTTP/1.1 "},StringSplitOptions.RemoveEmptyEntries);
				CultureInfo.DefaultThreadCurrentCulture=null;
				Assert.Equal(3,answers.Length);
				Assert.StartsWith("200 OK",answers[0]);
				foreach (string h in new string[]{"Content-Type: text/html","Content-Length: 17","Last-Modified: ","Date: ","Connection: Keep-Alive"})
					Assert.Contains(h,answers[0]);
				Assert.EndsWith("\r\n\r\n<p>main index</p>",answers[0]);
				foreach (string h in new string[]{"Date","Last-Modified"})
					Assert.Matches(h+": \\w{3}, \\d{2} \\w{3} \\d{4} \\d{2}:\\d{2}:\\d{2} GMT\r\n",answers[0]);
				Assert.EndsWith("\r\n\r\n<p>sub page</p>",answers[1]);
				Assert.Contains("Content-Type: image/gif",answers[2]);
				Assert.Contains("Connection: Close",answers[2]);
				Assert.EndsWith("\r\n\r\nGIF89a",answers[2]);
				// the disabled site is skipped: its Virtual is a folder of the first site, that has none
				Assert.StartsWith("HTTP/1.1 404",Ask(t.Port,"GET /off/index.html HTTP/1.1\r\n\r\n"));
			}
		}

		[Fact]
		public void RangesAnswerPartialContentOr416()
		{
			using (TestServer t=new TestServer())
			{
				// bytes=3-6 is inclusive: indexes 3 to 6 of the file are "main", four bytes out of
				// 17.
				string r=Ask(t.Port,"GET /index.html HTTP/1.1\r\nRange: bytes=3-6\r\n\r\n");
				Assert.StartsWith("HTTP/1.1 206 Partial Content",r);
				Assert.Contains("Content-Range: bytes 3-6/17",r);
				Assert.EndsWith("\r\n\r\nmain",r);
				// An open end runs to the last byte, 16, giving "x</p>".
				r=Ask(t.Port,"GET /index.html HTTP/1.1\r\nRange: bytes=12-\r\n\r\n");
				Assert.Contains("Content-Range: bytes 12-16/17",r);
				Assert.EndsWith("\r\n\r\nx</p>",r);
				// The start is inside the file but the end is past byte 16, and the expected
				// answer is 416 rather than a shortened range.
				Assert.StartsWith("HTTP/1.1 416",Ask(t.Port,"GET /index.html HTTP/1.1\r\nRange: bytes=10-40\r\n\r\n"));
			}
		}

		[Fact]
		public void HeadSendsTheHeadersOfGetWithoutBody()
		{
			using (TestServer t=new TestServer())
			{
				// The headers still announce 17 bytes, but the answer stops at the blank line.
				string r=Ask(t.Port,"HEAD /index.html HTTP/1.1\r\n\r\n");
				Assert.StartsWith("HTTP/1.1 200 OK",r);
				Assert.Contains("Content-Length: 17",r);
				Assert.EndsWith("\r\n\r\n",r);
			}
		}

		[Fact]
		public void PostStoresTheBodyAndAnswersACompleteCreated()
		{
			using (TestServer t=new TestServer())
			{
				// The body is exactly 12 characters and the GET follows it at once on the same
				// connection; the GET has no keep-alive, so the server closes after it.
				string r=Ask(t.Port,"POST /index.html HTTP/1.1\r\nConnection: keep-alive\r\nContent-Length: 12\r\n\r\nname=abc&x=1"
					+"GET /index.html HTTP/1.1\r\n\r\n");
				Assert.StartsWith("HTTP/1.1 201 Created",r);
				// The body goes to a file named after the target path with "POST.txt" appended.
				Assert.Equal("name=abc&x=1",File.ReadAllText(t.Dir+"/main/index.htmlPOST.txt"));
				// the answer ends where its Content-Length says: the next one follows
				int bodyStart=r.IndexOf("\r\n\r\n")+4;
				int length=int.Parse(Regex.Match(r,"Content-Length: (\\d+)").Groups[1].Value);
				// bodyStart plus the announced length must land on the start of the second answer.
				Assert.StartsWith("HTTP/1.1 200 OK",r.Substring(bodyStart+length));
				File.WriteAllText(t.Dir+"/main/index.html","<p>main index</p>"); // the POST left the file closed
				// a body of many receives is stored whole
				string big=new string('a',700000);
				Assert.StartsWith("HTTP/1.1 201 Created",Ask(t.Port,"POST /index.html HTTP/1.1\r\nContent-Length: "+big.Length+"\r\n\r\n"+big));
				Assert.Equal(big,File.ReadAllText(t.Dir+"/main/index.htmlPOST.txt"));
			}
		}

		[Fact]
		public void ErrorsAnswerTheirCodeWithTheErrorPage()
		{
			using (TestServer t=new TestServer())
			{
				// A missing file, an unknown method, a request line with no path, and ".." in GET
				// and POST paths.
				string[,] cases={{"GET /missing.html HTTP/1.1","404 File not found"},{"DELETE /index.html HTTP/1.1","501 Not Implemented"},{"GET","400 Bad Request"},
					{"GET /../config.xml HTTP/1.1","400 Bad Request"},{"POST /../main HTTP/1.1\r\nContent-Length: 0","400 Bad Request"}};
				for (int i=0;i<cases.GetLength(0);i++)
				{
					// The blank line ends the header block; the POST case says Content-Length 0,
					// so no body is awaited.
					string r=Ask(t.Port,cases[i,0]+"\r\n\r\n");
					Assert.StartsWith("HTTP/1.1 "+cases[i,1],r);
					Assert.Contains("<h2>"+cases[i,1]+"</h2>",r);
				}
				// Dir/main plus "/../main" plus "POST.txt" is this path, so the rejected POST must
				// not have written it.
				Assert.False(File.Exists(t.Dir+"/mainPOST.txt"));
				// %3Cb%3E decodes to "<b>", which the error page shows escaped inside the red
				// font.
				Assert.Contains("<font color=red>/&lt;b&gt;.html</font>",Ask(t.Port,"GET /%3Cb%3E.html HTTP/1.1\r\n\r\n"));
			}
		}

		[Fact]
		public void PhpPageIsRunByPhpCgiWithTheQueryInGet()
		{
			using (TestServer t=new TestServer())
			{
				File.WriteAllText(t.Dir+"/main/hello.php","<?php echo \"hello \".$_GET[\"name\"].$_GET[\"x\"];");
				// The page echoes name and x from the query, so "abc" and "1" give "hello abc1"
				// after the headers.
				Assert.EndsWith("\r\n\r\nhello abc1",Ask(t.Port,"GET /hello.php?name=abc&x=1 HTTP/1.1\r\n\r\n"));
			}
		}

		[Fact]
		public void LogsGoUnderTheExeFolderAndTheConfiguredLogPath()
		{
			using (TestServer t=new TestServer())
			{
				Ask(t.Port,"GET /index.html HTTP/1.1\r\n\r\n");
				WaitFor(()=>ReadLog(t.Dir+"/logs/Log.log").Contains("200 OK GET /index.html"));
				Assert.Contains("Pool - Setting LogPath to "+t.Dir,ReadLog(PoolLog));
			}
		}

		[Fact]
		public void MonitorIsSentFramedLinesUntilItsStop()
		{
			using (TestServer t=new TestServer())
			{
				// Waiting for the bind line on this test's port ensures the monitor listens before
				// the client connects.
				WaitFor(()=>ReadLog(PoolLog).Contains("Monitor Listener Socket bound to 127.0.0.1:"+t.MonitorPort));
				using (TcpClient raw=new TcpClient("127.0.0.1",t.MonitorPort))
				{
					raw.ReceiveTimeout=20000;
					Ask(t.Port,"GET /index.html HTTP/1.1\r\n\r\n");
					string got="";
					byte[] b=new byte[10000];
					int n;
					// Reading stops once one frame holds the served line; [^M]* keeps the match
					// from running across another MSG_ tag.
					while (!Regex.IsMatch(got,"MSG_Begin[^M]*200 OK GET /index.html[^M]*MSG_End") && (n=raw.GetStream().Read(b,0,b.Length))>0)
						got+=Encoding.UTF8.GetString(b,0,n);
					Assert.Matches("MSG_Begin[^M]*200 OK GET /index.html[^M]*MSG_End",got);
					Assert.DoesNotContain("PROCESSOR/Parsing",got); // extended info stays on the server
					// After the framed stop message, reading until Read returns 0 waits for the
					// server to close this monitor connection.
					byte[] stop=Encoding.UTF8.GetBytes(Framing.IncapsulaMSG(MSGTag.StopHandlers));
					raw.GetStream().Write(stop,0,stop.Length);
					while (raw.GetStream().Read(b,0,b.Length)>0) ;
				}
				ListBox lb=new ListBox();
				RemoteMonitor m=new RemoteMonitor(new IPEndPoint(IPAddress.Loopback,t.MonitorPort),lb);
				Assert.True(m.Connect());
				m.StartPollWebServer();
				Ask(t.Port,"HEAD /index.html HTTP/1.1\r\n\r\n");
				WaitFor(()=>Shows(lb,"200 OK HEAD /index.html"));
				m.StopPollWebServer();
				Assert.True(m.DisConnect());
				// Built without a ListBox, polling must still start and stop.
				RemoteMonitor noList=new RemoteMonitor(new IPEndPoint(IPAddress.Loopback,t.MonitorPort));
				Assert.True(noList.Connect());
				noList.StartPollWebServer();
				noList.StopPollWebServer();
				Assert.True(noList.DisConnect());
			}
		}

		[Fact]
		public void StopPoolClosesThePortsAndLogsTheTotals()
		{
			using (TestServer t=new TestServer())
			{
				WaitFor(()=>ReadLog(PoolLog).Contains("Monitor Listener Socket bound to 127.0.0.1:"+t.MonitorPort));
				t.Pool.StopPool();
				// With the pool stopped nothing listens, so both connects throw.
				Assert.Throws<SocketException>(()=>new TcpClient("127.0.0.1",t.Port));
				Assert.Throws<SocketException>(()=>new TcpClient("127.0.0.1",t.MonitorPort));
				Assert.Contains("Pool - Requests served: ",ReadLog(PoolLog));
			}
		}

		[Fact]
		public void ClusterHandlerServesTheRootOfSettingsTxt()
		{
			string dir=Path.Combine(Path.GetTempPath(),Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			File.WriteAllText(dir+"/a.txt","cluster");
			int port=FreePort();
			// The handler reads IP, port and root folder, one per line, from settings.txt in the
			// exe folder.
			File.WriteAllLines(Application.StartupPath+"/settings.txt",new string[]{"127.0.0.1",port.ToString(),dir});
			WebServerHandler h=new WebServerHandler();
			Assert.True(h.Start());
			Assert.EndsWith("\r\n\r\ncluster",Ask(port,"GET /a.txt HTTP/1.1\r\n\r\n"));
			Assert.True(h.Stop());
			Assert.Throws<SocketException>(()=>new TcpClient("127.0.0.1",port));
			File.Delete(Application.StartupPath+"/settings.txt");
			Directory.Delete(dir,true);
		}

		[Fact]
		public void StreamParserReadsTheHeaderBlock()
		{
			TcpListener l=new TcpListener(IPAddress.Loopback,0);
			l.Start();
			using (TcpClient c=new TcpClient("127.0.0.1",((IPEndPoint)l.LocalEndpoint).Port))
			using (Socket s=l.AcceptSocket())
			{
				// The second write, 300 ms later, completes the header and adds 10000 extra bytes,
				// which GetRequestString must leave out of the returned header block.
				byte[] b=Encoding.UTF8.GetBytes("GET / HTTP/1.1\r\n"),rest=Encoding.UTF8.GetBytes("Host: a\r\n\r\n"+new string('b',10000));
				c.GetStream().Write(b,0,b.Length);
				Task.Delay(300).ContinueWith(d=>c.GetStream().Write(rest,0,rest.Length)); // the header in two receives
				Assert.Equal("GET / HTTP/1.1\r\nHost: a\r\n\r\n",new StreamParser(s,8000).GetRequestString());
			}
			l.Stop();
		}
	}
}
