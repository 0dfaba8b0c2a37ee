/*
 * Runs the DSMLCmd command line in-process through Helpers.RunMain and checks what it prints or
 * saves. Each server test opens a Workspace, which moves the working directory to a fresh folder
 * and starts the local DSML server there on a free port. Send then writes request.xml and hands
 * the server's URL and that file to Main. A new server process starts with an empty directory, so
 * each test sends the Add batch before its Search.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace Tests
{
	public class DSMLCmdTests
	{
		/// <summary>
		/// Main is not public, so RunMain finds it on this type by reflection.
		/// </summary>
		static readonly Type Program = System.Reflection.Assembly.Load("DSMLCmd").GetType("DSMLCmd.DSMLCommandLine");

		/// <summary>
		/// The parent entry is added before the child. The server keeps entries in the order they
		/// were added, so the wholeSubtree search returns the parent first, then the child.
		/// </summary>
		const string Add = Envelope + "<addRequest dn='dc=fabrikam,dc=com'><attr name='objectClass'><value>domain</value></attr></addRequest>"
			+ "<addRequest dn='cn=Alice,dc=fabrikam,dc=com'><attr name='sn'><value>Smith</value></attr></addRequest>" + EnvelopeEnd;
		const string Search = Envelope + "<searchRequest requestID='7' dn='dc=fabrikam,dc=com' scope='wholeSubtree'><filter><present name='objectClass'/></filter></searchRequest>" + EnvelopeEnd;
		const string Envelope = "<se:Envelope xmlns:se='http://schemas.xmlsoap.org/soap/envelope/'><se:Body><batchRequest xmlns='urn:oasis:names:tc:DSML:2:0:core'>";
		const string EnvelopeEnd = "</batchRequest></se:Body></se:Envelope>";

		/// <summary>Runs DSMLCmd with the request in a file, as `DSMLCmd url request.xml [outputFile]`.</summary>
		static string Send(Workspace server, string request, string outputFile = null)
		{
			File.WriteAllText("request.xml", request);
			// This path matches the url that StartStandIn writes into dsmlv2.config by default;
			// the server answers any other path with an errorResponse.
			string url = server.Url("/dsml/adssoap.dll");
			return outputFile == null ? Helpers.RunMain(Program, url, "request.xml") : Helpers.RunMain(Program, url, "request.xml", outputFile);
		}

		[Fact]
		public void AddedEntriesComeBackFromASearchOnTheConsole()
		{
			using (var server = new Workspace().StartStandIn())
			{
				Send(server, Add);
				string printed = Send(server, Search);
				var reply = new XmlDocument();
				reply.LoadXml(printed);
				// Six spaces put searchResponse three levels below the envelope in a two-space
				// indented print. Removing carriage returns lets the check hold with either
				// newline.
				Assert.Contains("\n      <searchResponse requestID=\"7\">", printed.Replace("\r", ""));
				var entries = reply.GetElementsByTagName("searchResultEntry", "urn:oasis:names:tc:DSML:2:0:core");
				Assert.Equal(2, entries.Count);
				Assert.Equal("dc=fabrikam,dc=com", ((XmlElement)entries[0]).GetAttribute("dn"));
				Assert.Equal("cn=Alice,dc=fabrikam,dc=com", ((XmlElement)entries[1]).GetAttribute("dn"));
			}
		}

		[Fact]
		public void ReplySavedToOutputFileAsUtf16()
		{
			using (var server = new Workspace().StartStandIn())
			{
				Send(server, Add);
				Assert.Equal("", Send(server, Search, "result.xml"));
				byte[] saved = File.ReadAllBytes("result.xml");
				// FF FE is the UTF-16 little-endian byte order mark, so the text is decoded from
				// the third byte.
				Assert.Equal(new byte[] { 0xFF, 0xFE }, new byte[] { saved[0], saved[1] });
				string text = Encoding.Unicode.GetString(saved, 2, saved.Length - 2);
				Assert.Contains("<searchResultEntry dn=\"cn=Alice,dc=fabrikam,dc=com\">", text);
			}
		}

		[Fact]
		public void NothingListeningPrintsOnlyTheConnectionError()
		{
			using (var nothing = new Workspace())
			{
				// No server was started, so the free port refuses the connection.
				Assert.Equal("Error: ConnectFailure (Connection refused)" + Environment.NewLine, Send(nothing, Search));
			}
		}

		[Fact]
		public void NoArgumentsPrintsUsage()
		{
			string output = Helpers.RunMain(Program);
			Assert.StartsWith("Usage: DSMLCmd url inputFile [outputFile]" + Environment.NewLine, output);
			Assert.Contains("DSMLCmd http://fabrikam.com/dsml/adssoap.dll search.xml result.xml", output);
		}

		[Fact]
		public void MalformedUrlPrintsOnlyTheError()
		{
			Assert.Equal("Invalid URI: The format of the URI could not be determined." + Environment.NewLine,
				Helpers.RunMain(Program, "not a url", "request.xml"));
		}
	}
}
