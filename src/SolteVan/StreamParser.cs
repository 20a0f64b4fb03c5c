using System;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Security.Principal;

namespace SolteVan
{
    public class StreamParser
    {
        /// <summary>
        /// Bytes received after the header terminator, kept for the next GetRequestString call;
        /// starts empty.
        /// </summary>
        byte[] Offal;

        int BufferSize;
        int TimeOut;
        Socket CurrentSocket;
        bool KeepAlive = true;
        Encoding CurrentEncoding;
        string HeadersString;

        public StreamParser(Socket s, int bufferSize)
        {
	    BufferSize = bufferSize;
            CurrentSocket = s;
	    // Polls of 100 ms each, so about 4 seconds of idle waiting before KeepAlive is cleared.
	    TimeOut = 40;
	    KeepAlive = true;
	    CurrentEncoding = Encoding.UTF8;
	    HeadersString = "";
	    Offal = new byte[0];
        }

        public string GetRequestString()
        {
	    bool EndOfStream = false;
	    byte[] recBytes = new byte[BufferSize];
	    int len;
	    int i = TimeOut;

	    // see, if what we have in the Offal is the end
	    HeadersString = "";
	    ScanBuffer4Headers(Offal   , Offal.GetLength(0));
	    
	    // Guess that's not enough!
	    while ((!(EndOfStream=HeadersString.EndsWith("\n\r\n")))&&(i>0))
	    {
		// keep reading as long as data is available and the headers go on,
		// then wait a bit before checking again
		while ((CurrentSocket.Available>0) && !HeadersString.EndsWith("\n\r\n"))
		{
		    len = CurrentSocket.Receive(recBytes, 0);
		    ScanBuffer4Headers(recBytes, len);
		}
	    
		// Only idle polls count down, so a slowly arriving request is not cut off while data keeps
		// coming.
		if (CurrentSocket.Available==0)
		{
	            Thread.Sleep(100);
		    i--;
		}
		if (i==0) KeepAlive = false;
	    }
	    
	    return HeadersString;
        }

        public byte[] GetEntityData()
        {
	    return null;
        }
        

        private void ScanBuffer4Headers(byte[] recBytes, int len)
        {
	    // each chunk adds to the headers read so far
	    int HeaderEnd = FindHeaderEnd(recBytes, len);
	    // With no terminator the whole chunk is appended. Example: the 10 bytes "GET /\n\r\nXY"
	    // give HeaderEnd 8, so "GET /\n\r\n" is added and the 2 bytes "XY" become Offal.
	    int BufferPointer = (HeaderEnd < 0) ? len : HeaderEnd;
	    HeadersString += CurrentEncoding.GetString(recBytes, 0, BufferPointer);

	    if (HeaderEnd >= 0)
	    {
		// record, what is left in the buffer
		int OffalLen = len - BufferPointer;
		Offal = new byte[OffalLen];
		Array.Copy(recBytes, BufferPointer, Offal, 0, OffalLen);
	    }
        }

        // returns the byte position just after the first "\n\r\n", or -1
        private static int FindHeaderEnd(byte[] buffer, int len)
        {
	    // Starting at 2 keeps k-2 in range; fewer than 3 bytes always gives -1.
	    for (int k = 2; k < len; k++)
	    {
		if (buffer[k-2] == (byte)'\n' && buffer[k-1] == (byte)'\r' && buffer[k] == (byte)'\n')
		    return k + 1;
	    }
	    return -1;
        }

        private void ScanBuffer4Entity(byte[] recBytes, int len)
        {
	    // Unlike ScanBuffer4Headers, this replaces HeadersString instead of appending to it.
	    HeadersString = "";

	    int HeaderEnd = FindHeaderEnd(recBytes, len);
	    int BufferPointer = (HeaderEnd < 0) ? len : HeaderEnd;
	    HeadersString = CurrentEncoding.GetString(recBytes, 0, BufferPointer);

	    if (HeaderEnd >= 0)
	    {
		// record, what is left in the buffer
		int OffalLen = len - BufferPointer;
		Offal = new byte[OffalLen];
		Array.Copy(recBytes, BufferPointer, Offal, 0, OffalLen);
	    }
        }
    }
}
