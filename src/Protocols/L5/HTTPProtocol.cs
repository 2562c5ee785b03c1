using System;
using System.Collections.Generic;
using RLA.Protocols.L4;

namespace RLA.Protocols.L5
{
	/// <summary>
	/// Passively measures one HTTP exchange in a Dialogue. It keeps both headers and four
	/// timestamps, and reports once all of them are known.
	/// </summary>
	public class HTTPProtocol : Layer5Protocol
	{
		private static readonly string[] HTTP_METHODS = {
		   "GET", "POST", "HEAD", "PUT", "OPTIONS", "DELETE", "TRACE", "CONNECT"
		};
		
		/* this stuff is stored when available */
		private string m_method; /* HTTP method code (GET, POST, etc) */
		private string m_host; /* value of Host: field */
		private string m_url; /* request URL */
		private string m_requestLine; /* raw request line string */
		private Dictionary<string, string> m_requestHeader; /* raw request header once available */
		private string m_responseLine; /* raw response line string */
		private Dictionary<string, string> m_responseHeader; /* raw response header once available */
		/* stored times in milliseconds */
		private long m_tRequestFirstByte, m_tRequestLastByte;
		/// <summary>
		/// Times are in milliseconds. Zero or less means not yet captured, and each time is set at
		/// most once.
		/// </summary>
		private long m_tResponseFirstByte, m_tResponseLastByte;
		
		/* Checks whether the dialogue looks like valid HTTP traffic. */
		public override short CanParse(Dialogue d)
		{
			// Returns 0 while there is no data or the first line has no CRLF yet. Returns -1 when
			// that line is not "METHOD ... HTTP/..." and 1 on a match. A match also stores
			// m_method and m_url.
			byte[] data = d.GetStreamData(true);
			string stringdata = (data == null ? null : U.ToString(data));
			
			if (data == null || data.Length == 0)
				return 0;
			
			if (stringdata == null)
				return -1;
			
			if (stringdata.IndexOf("\r\n") < 0)
				return 0;
			
			int nPos = stringdata.IndexOf("\r\n");
			string sLine = stringdata.Substring(0, nPos).Trim();
			string sUp = sLine.ToUpper();
			
			/* check for leading HTTP method */
			for (int i = 0; i < HTTP_METHODS.Length; i++)
			{
				// The check runs on the upper-cased line with a trailing space, so "get /" matches
				// but "GETX /" does not.
				if (sUp.StartsWith(HTTP_METHODS[i] + " "))
				{
					// this is the beginning of the content on the request line
					m_method = HTTP_METHODS[i];
					
					// the last non-greedy space on the request line should indicate the beginning
					// of the HTTP version indicator.  this is too complicated to be properly
					// encapsulated in a singe regex.  this makes sure the last space exists and
					// that it comes right before the HTTP indicator
					int nLastSpace = sLine.LastIndexOf(' ');
					
					if (nLastSpace > 0)
					{
						// check for presence of HTTP version indicator
						if (sUp.Substring(nLastSpace + 1).Trim().StartsWith("HTTP/"))
						{
							// Example: "GET /index.html HTTP/1.1" gives nLastSpace 15 and
							// Substring(3, 12) = " /index.html", which trims to "/index.html". If
							// the last word is not HTTP/, the loop falls through to the other
							// methods and ends at -1.
							m_url = sLine.Substring(m_method.Length, nLastSpace - m_method.Length).Trim();
							return 0x01;
						}
					}
					else
					{
						return -1;
					}
				}
			}
			
			return -1;
		}
		
		public string GetHeaderValue(string key, bool bRequest)
		{
			// Keys are stored lower-cased, so the lookup ignores case. A missing key returns null.
			Dictionary<string, string> header = bRequest ? m_requestHeader : m_responseHeader;
			
			try
			{
				return header[key.ToLower()];
			}
			catch (KeyNotFoundException)
			{
				return null;
			}
		}
		
		private static void AddHeader(Dictionary<string, string> headers, string httpheader)
		{
			// The first token is the request or status line, not a header.
			StringTokenizer st = new StringTokenizer(httpheader, "\r\n");
			
			// skip the request line
			if (st.HasMoreTokens())
			    st.GetNextToken();
			
			while (st.HasMoreTokens())
			{
				string line = st.GetNextToken();
				int nPos = line.IndexOf(':');
				
				try
				{
					// The key runs up to the first colon, so "Host: h:8080" stores "host" with
					// value "h:8080". A line without a colon makes Substring throw
					// ArgumentOutOfRangeException, which the ArgumentException catch also absorbs.
					// For a repeated name, the first value is kept.
					headers.Add(line.Substring(0,nPos).Trim().ToLower(), line.Substring(nPos+1).Trim());
				}
				catch (ArgumentException)
				{
					// eat duplicate key errors
				}
			}
		}
		
		private void GetAndStoreHeader(Dialogue d, bool bRequest)
		{
			// the end of the http header definitely comes before no beyond the gathered data
			uint nHeaderEnd = d.GetSeqForFirstInstanceOf(U.ToByteArray("\r\n\r\n"), 0, bRequest);
			
			// A result of 0 counts as "no blank line yet", and AddPacket then retries on a later
			// packet because the dictionary is still null.
			if (nHeaderEnd > 0)
			{
				// the response header is contained within this block, so get it and
				// parse it into an iterable structure
				byte[] header = d.GetStreamData(
					bRequest,
					(bRequest ? d.FirstSeqClientToServer : d.FirstSeqServerToClient),
					d.GetSeqForFirstInstanceOf(U.ToByteArray("\r\n\r\n"),0,bRequest)
				);
				string sHeader = U.ToString(header);
				// The first CRLF-separated token becomes the stored request or status line.
				string sHeaderLine = (sHeader == null ? null : new StringTokenizer(sHeader, "\r\n").GetNextToken());
				
				if (sHeader != null)
				{
					if (bRequest)
					{
						m_requestHeader = new Dictionary<string, string>();
						m_requestLine = sHeaderLine;
					}
					else
					{
						m_responseHeader = new Dictionary<string, string>();
						m_responseLine = sHeaderLine;
					}
				}
				
				AddHeader(
					(bRequest ? m_requestHeader : m_responseHeader),
					sHeader
				);
				
				if (bRequest)
				{
					// A Host header replaces the address-based fallback that AddPacket set
					// earlier.
					string sHost = GetHeaderValue("Host", true);
					if (sHost != null)
						m_host = sHost;
				}
				
				Console.WriteLine("Stored " + (bRequest ? "request" : "response") + " header (line=" + (bRequest ? m_requestLine : m_responseLine) + ")");
			}
		}
		
		public override void AddPacket(Dialogue d, Packet p, bool bClientToServer)
		{
			// Assumes a TCP dialogue; any other layer-4 type throws InvalidCastException here.
			TCPPacket tp = (TCPPacket)p.Layer4Packet;
			
			// assumes the first packet determines the destination host!
			// a mildly intelligent way to do this is by parsing the Host: request
			// header (which does not often match the IP address of the request), and
			// construct a client connection from the hostname and confirmed valid client IP.
			// if no Host: header exists, transition to current scheme of binding to
			// the first packet received.
			if (bClientToServer && m_host == null)
			{
				// The fallback is the destination address, with ":port" appended unless the port
				// is 80 or negative, e.g. "addr:8080".
				int port = p.Layer4Packet.GetDstPort();
				m_host = p.Layer3Packet.GetDstAddress() + (port < 0 || port == 80 ? "" : ":" + port);
			}
			
			if (m_requestHeader == null)
				GetAndStoreHeader(d, true);
			
			if (m_responseHeader == null)
				GetAndStoreHeader(d, false);
			
			
			/* tRequestFirstByte, tRequestLastByte, tResponseFirstByte, tResponseLastByte */
			
			/* tRequestFirstByte = time this packet arrived if packet has client to server flag set and it isn't init SYN */
			if (m_tRequestFirstByte <= 0)
			{
				if (bClientToServer)
					m_tRequestFirstByte = p.MsTime;
			}
			
			
			/* tRequestLastByte = time of first \r\n\r\n in request data */
			if (m_tRequestLastByte <= 0)
			{
				uint nPos = d.GetSeqForFirstInstanceOf(U.ToByteArray("\r\n\r\n"), 0, true);
				
				if (nPos > 0)
				{
					long t = d.GetTimeForByte(nPos, true);
					
					if (t > 0)
						m_tRequestLastByte = t;
				}
			}
			
			/* tResponseFirstByte = time this packet arrived if packet has server to client flag set and it is first HTTP/ instance */
			if (m_tResponseFirstByte <= 0)
			{
				uint nPos = d.GetSeqForFirstInstanceOf(U.ToByteArray("HTTP/"), 0, false);
				
				if (nPos > 0)
				{
					long t = d.GetTimeForByte(nPos, false);
					
					if (t > 0)
						m_tResponseFirstByte = t;
				}
			}
			
			/* tResponseLastByte = if content-length exists, time when reaching last byte of end of response,
			 * else if packet has FIN flag set plus has server to client flag set plus isn't the init FIN. */
			if (m_tResponseLastByte <= 0 && m_responseHeader != null)
			{
				int nContentLen = U.ParseInt(GetHeaderValue("Content-Length", false), -1);
				
				// A FIN from the server takes precedence over Content-Length as the end of the
				// response.
				if (!bClientToServer && (tp.Flags & TCPPacket.FLAGS_FIN) != 0)
				{
					// assume this is the last packet of the response.
					m_tResponseLastByte = p.MsTime;
				}
				else if (nContentLen >= 0)
				{
					// find the beginning of the response header and see what the associated
					// timestamp was
					uint nHeaderStart = d.GetSeqForFirstInstanceOf(U.ToByteArray("\r\n\r\n"), 0, false);
					
					if (nHeaderStart > 0)
					{
						// Example: a blank line at sequence 300 with Content-Length 1200 asks for
						// the time of byte 1500. If no positive time comes back, the value stays
						// unset and is tried again on a later packet.
						long t = d.GetTimeForByte((uint)(nHeaderStart + nContentLen), false);
						if (t > 0)
							m_tResponseLastByte = t;
					}
				}
			}
			
			
			// Only CanParse sets m_url, so nothing is reported unless that parse matched.
			if (m_tRequestFirstByte > 0 && m_tRequestLastByte > 0 && m_tResponseFirstByte > 0 && m_tResponseLastByte > 0  && m_url != null)
			{
				int nContentLen = U.ParseInt(GetHeaderValue("Content-Length", false), -1);
				string sMethod = "-";
				string sCode = "-";
				
				if (m_requestLine != null)
				{
					int nFirstSpace = m_requestLine.IndexOf(' ');
					sMethod = (nFirstSpace > 0 ? m_requestLine.Substring(0, nFirstSpace).Trim().ToUpper() : "-");
				}
				
				if (m_responseLine != null)
				{
					int nFirstSpace = m_responseLine.IndexOf(' ');
					// Takes everything after the first space, so "HTTP/1.1 200 OK" gives "200 OK".
					sCode = (nFirstSpace > 0 ? m_responseLine.Substring(nFirstSpace+1).Trim() : "-");
				}
					
				// requesttime covers the request and pagetime the wait from the request's end to
				// the first response byte. responsetime covers the response and totaltime the
				// whole exchange. pagesize is -1 when there is no Content-Length.
				string result = "&passivehttp.host=" + U.UrlEncode(m_host == null ? "-" : m_host) +
					 "&passivehttp.url=" + U.UrlEncode(m_url) +
					 "&passivehttp.method=" + U.UrlEncode(sMethod) +
					 "&passivehttp.code=" + U.UrlEncode(sCode) +
					 "&passivehttp.requesttime=" + (m_tRequestLastByte - m_tRequestFirstByte) +
					 "&passivehttp.pagetime=" + (m_tResponseFirstByte - m_tRequestLastByte) +
					 "&passivehttp.responsetime=" + (m_tResponseLastByte - m_tResponseFirstByte) +
					 "&passivehttp.totaltime=" + (m_tResponseLastByte - m_tRequestFirstByte) +
					 "&passivehttp.pagesize=" + nContentLen;
				
				Boot.ReportResults.AddResult(result, null, "passivehttp", 0x1007);
				
				// this http stream is handled with care, so kill it so Tcs don't bother with it.
				d.Kill();
			}
			
			System.Console.WriteLine(
				"TIMES: "+m_tRequestFirstByte+"  "+m_tRequestLastByte+"  "+m_tResponseFirstByte+"  "+m_tResponseLastByte
			);
		}
	}
}
