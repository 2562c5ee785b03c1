using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace RLA
{
	/// <summary>
	/// Queues result strings and posts them to the server on a background thread, one at a time in
	/// arrival order.
	/// </summary>
	public class ReportResults
	{
		private List<string> m_results;
		private object m_resultsLock;
		private Thread m_tPost;
		private bool m_bRunPost;

		public ReportResults()
		{
			m_results = new List<string>();
			m_resultsLock = new object();
			m_bRunPost = true;
			m_tPost = new Thread(new ThreadStart(RunPostThread));
			m_tPost.Start();
		}

		public void Stop()
		{
			// The flag is cleared before the pulse so the woken thread sees it and leaves its
			// loop.
			m_bRunPost = false;

			lock (this)
			{
				Monitor.Pulse(this);
			}
			
			if (m_tPost != null)
				m_tPost.Join();
		}

		public void AddResult(string mss, string detail, string plugin, int nPluginId)
		{
			// Values other than the session id are added without URL encoding; detail is appended
			// as-is, so it must begin with its own separator.
			string strQuery =
				"src=applet" + mss + "&plugin=" + plugin + "&testspecid=-" + nPluginId +
				"&sid=" + U.UrlEncode(INI.SID) +
				(detail == null ? "" : detail);

			lock (m_resultsLock)
			{
				m_results.Add(strQuery);
			}
			// Pulses after queueing so the post thread drains the queue; that thread waits only
			// while the queue is empty, so a pulse sent while it is busy posting is not needed.
			lock (this)
			{
				Monitor.Pulse(this);
			}
		}

		private void RunPostThread()
		{
			while (m_bRunPost)
			{
				lock (this)
				{
					if (m_bRunPost && m_results.Count == 0)
						Monitor.Wait(this);
				}

				string result;
				// Drains everything queued before waiting again, so results added while posting
				// are sent in the same pass.
				while (m_results.Count > 0)
				{
					lock (m_resultsLock)
					{
						result = m_results[0];
						m_results.RemoveAt(0);
					}

					PostResult(result);
				}
			}
		}

		private static string GetServer()
		{
			string strSite = INI.Server;
			int nProtocolDelim = strSite.IndexOf("://");
			string strProtocol = nProtocolDelim <= 0 ? "http" : strSite.Substring(0, nProtocolDelim);
			if (nProtocolDelim >= 0)
				strSite = strSite.Substring(nProtocolDelim + 3);
			if (strSite.IndexOf('/') >= 0)
				strSite = strSite.Substring(0, strSite.IndexOf('/'));
			return strProtocol + "://" + strSite;
		}

		private void PostResult(string result)
		{
			Console.WriteLine("Posting result: " + result);

			Stream streamOut = null;
			StreamReader streamIn = null;
			try
			{
				byte[] reqbytes = U.ToByteArray(result);

				// Sends the body without first waiting for a 100-Continue reply.
				System.Net.ServicePointManager.Expect100Continue = false;
				System.Net.HttpWebRequest req = (System.Net.HttpWebRequest) WebRequest.Create(GetServer() + "/myspeed/MySpeedServer/report");
				req.Method = "POST";
				req.ContentLength = reqbytes.Length;
				req.ContentType = "application/x-www-form-urlencoded";
				streamOut = req.GetRequestStream();
				streamOut.Write(reqbytes, 0, reqbytes.Length);
				streamOut.Close();

				System.Net.HttpWebResponse response = (System.Net.HttpWebResponse) req.GetResponse();
				streamIn = new StreamReader(response.GetResponseStream());
				// Reads the response to the end before the streams are closed.
				do {} while (streamIn.ReadLine() != null);
			}
			catch (Exception exc)
			{
				Console.WriteLine("Could not post result: " + exc.Message);
				Console.WriteLine(exc.StackTrace);
				// An error status comes with a response, which holds the connection until closed
				if (exc is WebException && ((WebException) exc).Response != null)
					((WebException) exc).Response.Close();
			}
			finally
			{
				// Either stream may still be null if the request failed early; the catch absorbs
				// that.
				try { streamIn.Close(); }
				catch (Exception) { }
				try { streamOut.Close(); }
				catch (Exception) { }
			}
		}
	}
}
