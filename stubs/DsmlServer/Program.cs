// Stand-in for the DSML SOAP endpoint (a server that commands a directory), which is not on this
// machine. Run it as `mono DsmlServer.exe PORT` in the folder that holds dsmlv2.config: it answers
// POSTs to any path on http://127.0.0.1:PORT/ until stopped.
//
// A path that no virtualDirectory url of dsmlv2.config names (case aside) gets an errorResponse of
// type "other"; a body that is not XML or holds no batchRequest gets one of type
// "malformedRequest". Otherwise each request of the batchRequest is answered in order from an
// in-memory directory that lives as long as the process: addRequest, delRequest and searchRequest
// (scopes baseObject, singleLevel and wholeSubtree). DNs compare without regard to case.
//
// Left out: the search filter is not evaluated (every entry in scope comes back, with all its
// attributes), there is no schema, no sign-in and no real LDAP server behind it, and every other
// request (modify, compare, modDN, extended) gets an errorResponse of type "notAttempted".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace DsmlServer
{
	class Program
	{
		const string Core = "urn:oasis:names:tc:DSML:2:0:core";
		const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";

		/// <summary>The added entries, in the order they were added.</summary>
		static readonly List<XmlElement> entries = new List<XmlElement>();

		static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				HttpListenerResponse response = context.Response;
				string body = new StreamReader(context.Request.InputStream).ReadToEnd();
				byte[] reply = Encoding.UTF8.GetBytes(Answer(context.Request.Url.AbsolutePath, body).OuterXml);
				response.ContentType = "text/xml; charset=utf-8";
				response.ContentLength64 = reply.Length;
				response.OutputStream.Write(reply, 0, reply.Length);
				response.Close();
			}
		}

		/// <summary>Builds the SOAP envelope that answers a request body posted to the path.</summary>
		static XmlDocument Answer(string path, string body)
		{
			XmlDocument reply = new XmlDocument();
			XmlNode envelope = reply.AppendChild(reply.CreateElement("se", "Envelope", Soap));
			XmlNode soapBody = envelope.AppendChild(reply.CreateElement("se", "Body", Soap));
			XmlElement batch = (XmlElement)soapBody.AppendChild(reply.CreateElement("batchResponse", Core));

			if (!Configured(path))
			{
				Error(batch, null, "other", "No virtualDirectory of dsmlv2.config has the url " + path);
				return reply;
			}

			XmlDocument request = new XmlDocument();
			XmlNode batchRequest = null;
			try
			{
				request.LoadXml(body);
				batchRequest = request.GetElementsByTagName("batchRequest", Core)[0];
			}
			catch (XmlException)
			{
			}
			if (batchRequest == null)
			{
				Error(batch, null, "malformedRequest", "The request is not XML or holds no batchRequest in " + Core);
				return reply;
			}

			foreach (XmlNode node in batchRequest.ChildNodes)
			{
				XmlElement operation = node as XmlElement;
				if (operation != null)
					Perform(batch, operation);
			}
			return reply;
		}

		/// <summary>True when dsmlv2.config in the working directory has a virtualDirectory for the path.</summary>
		static bool Configured(string path)
		{
			XmlDocument config = new XmlDocument();
			try
			{
				config.Load("dsmlv2.config");
			}
			catch (FileNotFoundException)
			{
				return false;
			}
			foreach (XmlElement directory in config.GetElementsByTagName("virtualDirectory"))
			{
				if (string.Equals(directory.GetAttribute("url"), path, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>Answers one request of the batch into batch.</summary>
		static void Perform(XmlElement batch, XmlElement operation)
		{
			string dn = operation.GetAttribute("dn");
			XmlElement held = Find(dn);
			switch (operation.LocalName)
			{
				case "addRequest":
					if (held == null)
						entries.Add(operation);
					Result(Add(batch, "addResponse", operation), held == null ? 0 : 68);
					break;
				case "delRequest":
					if (held != null)
						entries.Remove(held);
					Result(Add(batch, "delResponse", operation), held == null ? 32 : 0);
					break;
				case "searchRequest":
					XmlElement search = Add(batch, "searchResponse", operation);
					if (held != null)
					{
						foreach (XmlElement entry in entries)
						{
							if (InScope(entry.GetAttribute("dn"), dn, operation.GetAttribute("scope")))
								Copy(Add(search, "searchResultEntry", null), entry);
						}
					}
					Result(Add(search, "searchResultDone", null), held == null ? 32 : 0);
					break;
				default:
					Error(batch, operation, "notAttempted", operation.LocalName + " is not supported");
					break;
			}
		}

		static XmlElement Find(string dn)
		{
			return entries.Find(entry => string.Equals(entry.GetAttribute("dn"), dn, StringComparison.OrdinalIgnoreCase));
		}

		static bool InScope(string dn, string baseDN, string scope)
		{
			if (string.Equals(dn, baseDN, StringComparison.OrdinalIgnoreCase))
				return scope == "baseObject" || scope == "wholeSubtree";
			if (!dn.EndsWith("," + baseDN, StringComparison.OrdinalIgnoreCase))
				return false;
			return scope == "wholeSubtree" || dn.IndexOf(',') == dn.Length - baseDN.Length - 1;
		}

		/// <summary>Appends an element of the core namespace, with the request's requestID when there is one.</summary>
		static XmlElement Add(XmlElement parent, string name, XmlElement request)
		{
			XmlElement element = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name, Core));
			if (request != null && request.HasAttribute("requestID"))
				element.SetAttribute("requestID", request.GetAttribute("requestID"));
			return element;
		}

		static void Error(XmlElement batch, XmlElement request, string type, string message)
		{
			XmlElement error = Add(batch, "errorResponse", request);
			error.SetAttribute("type", type);
			Add(error, "message", null).InnerText = message;
		}

		static void Result(XmlElement response, int code)
		{
			XmlElement result = Add(response, "resultCode", null);
			result.SetAttribute("code", code.ToString());
			result.SetAttribute("descr", code == 0 ? "success" : code == 32 ? "noSuchObject" : "entryAlreadyExists");
		}

		/// <summary>Fills a searchResultEntry with the held entry's dn and attributes.</summary>
		static void Copy(XmlElement result, XmlElement entry)
		{
			result.SetAttribute("dn", entry.GetAttribute("dn"));
			foreach (XmlNode attr in entry.GetElementsByTagName("attr", Core))
			{
				XmlElement copy = Add(result, "attr", null);
				copy.SetAttribute("name", ((XmlElement)attr).GetAttribute("name"));
				foreach (XmlNode value in ((XmlElement)attr).GetElementsByTagName("value", Core))
					Add(copy, "value", null).InnerText = value.InnerText;
			}
		}
	}
}
