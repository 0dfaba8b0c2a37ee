using System;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace DSMLCmd
{
	/// <summary>
	/// Holds one request: the service URL, the XML file to send and the optional file for the
	/// reply.
	/// </summary>
	class DSMLProcess
	{
		protected Uri site  = new Uri("http://localhost/dsml");
		protected string inputFile  = null;
		protected string outputFile = null;

		public DSMLProcess(Uri uri, string input, string output)
		{
		   site = uri;
		   inputFile = input;
		   outputFile = output;
		}

		public void DoIt()
		{
			// Prepare a SOAP request
			// must use DefaultCredentials because DSML service (ADS) does not permit anonymous access

            try
            {
                System.Net.WebRequest webReq = System.Net.WebRequest.Create(this.site);
                webReq.Credentials = CredentialCache.DefaultCredentials;
                // The cast assumes an http or https URL; any other scheme fails here and is
                // reported by the catch below.
                System.Net.HttpWebRequest httpReq = (HttpWebRequest)webReq;
                // The value keeps its inner quotes, as SOAP expects the action as a quoted string.
                httpReq.Headers.Add("SOAPAction", "\"#batchRequest\"");
                httpReq.Method = "POST";

                // Read the input and output to the request stream
                StreamReader input = new StreamReader(inputFile);
                Stream newStream = httpReq.GetRequestStream();
                StreamWriter requestStream = new StreamWriter(newStream);
                // The whole file is sent unchanged, so it must already hold the complete SOAP
                // envelope.
                string contentString = input.ReadToEnd();
                requestStream.Write(contentString);
                input.Close();
                requestStream.Flush();  // Must to this or else information doesn't get to request stream
                requestStream.Close();

                // Get and display response.  It is not necessary to validate it.
                System.Net.WebResponse webRes = httpReq.GetResponse();
                Stream receiveStream = webRes.GetResponseStream();

                StreamReader responseStream = new StreamReader(receiveStream);
                XmlTextWriter w;
                if (outputFile == null)
                {
                    w = new XmlTextWriter(Console.Out);
                }
                else
                {
                    // File output is written as UTF-16, while console output uses the console's
                    // own encoding.
                    w = new XmlTextWriter(outputFile, System.Text.Encoding.Unicode);
                }
                w.Formatting = Formatting.Indented;
                XmlDocument doc = new XmlDocument();
                // A reply that is not well-formed XML throws here and only the error message is
                // shown.
                doc.Load(responseStream);
                doc.WriteTo(w);
                responseStream.Close();
                w.Flush();
                w.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
