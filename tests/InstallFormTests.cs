/*
 * Drives InstallForm's three setup steps, its test button and its reset and close buttons with no
 * user at the screen. Controls are read and set through their private fields, and buttons run
 * through their _Click handlers. A timer answers each MessageBox and records its text. xUnit
 * builds a new instance, and so a new shown form, for every test and disposes it afterwards. Tests
 * that write files open a Workspace first, so dsmlv2.config and the samples land in a throwaway
 * working directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using DSFWInstall;
using Xunit;

namespace Tests
{
	public class InstallFormTests : IDisposable
	{
		readonly InstallForm form = new InstallForm();

		public InstallFormTests()
		{
			// Load fills in the default server name, logical name and URL that the first test
			// checks.
			form.Show(); // raises Load, as Application.Run does
		}

		public void Dispose()
		{
			form.Dispose();
		}

		string Text(string control) => Helpers.Field<Control>(form, control).Text;

		bool Enabled(string control) => Helpers.Field<Control>(form, control).Enabled;

		void Type(string control, string text) => Helpers.Field<Control>(form, control).Text = text;

		/// <summary>Sets what step 1 reads from the registry: the installation's bin folder, in Windows form.</summary>
		void InstalledIn(Workspace workspace)
		{
			// The test builds its samples tree under Folder/documents/samples, beside this bin
			// folder, and step 3 finds it there.
			form.GetType().GetField("appLocation", BindingFlags.NonPublic | BindingFlags.Instance)
				.SetValue(form, workspace.Folder.Replace('/', '\\') + "\\bin");
		}

		static XmlDocument Load(string path)
		{
			var doc = new XmlDocument();
			doc.Load(path);
			return doc;
		}

		[Fact]
		public void StartShowsComputerNameAndOnlyStep1()
		{
			string server = Environment.MachineName.ToLower();
			Assert.Equal(server, Text("txtServerName"));
			Assert.Equal("dsml", Text("txtLogicalName"));
			Assert.Equal("http://" + server + "/dsml/adssoap.dll", Text("txtUrl"));
			Assert.True(Enabled("cmdCreate") && Enabled("txtServerName") && Enabled("txtLogicalName"));
			Assert.False(Enabled("cmdModifyConfig") || Enabled("txtADServerName"));
			Assert.False(Enabled("cmdModifySamples") || Enabled("txtDN"));
			Assert.False(Enabled("cmdTest"));
		}

		[Fact]
		public void UrlFollowsTheNameBoxes()
		{
			Type("txtServerName", "web01");
			Type("txtLogicalName", "dir");
			Assert.Equal("http://web01/dir/adssoap.dll", Text("txtUrl"));
			Type("txtLogicalName", "");
			Assert.Equal("http://web01/adssoap.dll", Text("txtUrl"));
			Type("txtServerName", "");
			Assert.Equal("[Not Available]", Text("txtUrl"));
		}

		[Fact]
		public void Step1WithoutRegistryShowsItsErrorAndStaysNotCompleted()
		{
			var shown = Helpers.AnsweringMessageBoxes(() => Helpers.Click(form, "cmdCreate"));
			Assert.Single(shown);
			// Step 1 reads the registry, which fails under Mono, so one error box appears and no
			// later step is unlocked.
			Assert.Equal("The method or operation is not implemented.", shown[0]); // Mono has no remote registry
			Assert.Equal("[Not Completed]", Text("Step1Status"));
			Assert.False(Enabled("cmdModifyConfig"));
			Assert.True(Enabled("cmdCreate"));
		}

		[Fact]
		public void ResetGoesBackToStep1AndCloseClosesTheForm()
		{
			// The status is set directly so that the reset has a completed step to clear.
			Type("Step2Status", "Completed");
			Helpers.Click(form, "cmdReset");
			Assert.Equal("", Text("txtLogicalName"));
			Assert.Equal("http://" + Text("txtServerName") + "/adssoap.dll", Text("txtUrl"));
			Assert.Equal("[Not Completed]", Text("Step1Status"));
			Assert.Equal("[Not Completed]", Text("Step2Status"));
			Assert.Equal("[Not Completed]", Text("Step3Status"));
			Assert.True(Enabled("cmdCreate"));
			Assert.False(Enabled("cmdModifyConfig") || Enabled("cmdModifySamples") || Enabled("cmdTest"));

			Helpers.Click(form, "cmdClose");
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void Step2WritesThenAppendsAndRefusesAUrlAlreadyThere()
		{
			using (new Workspace())
			{
				Type("txtADServerName", "localhost");
				Assert.Empty(Helpers.AnsweringMessageBoxes(() => Helpers.Click(form, "cmdModifyConfig")));

				var entry = (XmlElement)Assert.Single(Load("dsmlv2.config").SelectNodes("/extensionConfiguration/virtualDirectory").Cast<XmlNode>());
				Assert.Equal("/dsml/adssoap.dll", entry.GetAttribute("url"));
				// The server value comes from txtADServerName; the other four are values the form
				// fills in itself, written in this order.
				Assert.Equal(new[] { "server=localhost", "port=389", "connectTimeout=30", "operationTimeout=30", "maxConnections=10" },
					entry.ChildNodes.Cast<XmlNode>().Select(n => n.Name + "=" + n.InnerText));
				Assert.Equal("Completed", Text("Step2Status"));
				Assert.True(Enabled("cmdModifySamples"));
				Assert.Equal("DC=fabrikam,DC=com", Text("txtDN")); // no directory answers here

				Type("txtLogicalName", "second");
				Helpers.Click(form, "cmdModifyConfig");
				// An empty logical name yields the root path /adssoap.dll, which is appended
				// third, after the two earlier entries.
				Type("txtLogicalName", ""); // step 1 then sets up the site's root
				Helpers.Click(form, "cmdModifyConfig");
				Assert.Equal(new[] { "/dsml/adssoap.dll", "/second/adssoap.dll", "/adssoap.dll" },
					Load("dsmlv2.config").SelectNodes("//virtualDirectory/@url").Cast<XmlNode>().Select(n => n.Value));

				byte[] before = File.ReadAllBytes("dsmlv2.config");
				// DSML gives /DSML/adssoap.dll, which matches the first entry when case is
				// ignored. The form refuses it and leaves the file unchanged byte for byte.
				Type("txtLogicalName", "DSML");
				Assert.Equal(new[] { "The configuration for this URL has been defined." },
					Helpers.AnsweringMessageBoxes(() => Helpers.Click(form, "cmdModifyConfig")));
				Assert.Equal(before, File.ReadAllBytes("dsmlv2.config"));
			}
		}

		[Fact]
		public void Step3PointsTheSamplesAtTheNewEntry()
		{
			using (var workspace = new Workspace())
			{
				string samples = Path.Combine(workspace.Folder, "documents", "samples");
				// The files sit at several depths, one under a folder with '#' in its name, so the
				// test checks that the rewrite reaches the whole tree.
				var files = new[] { "basic/add.xml", "advanced/move.xml", "advanced/query/search.xml", "programming/c#/delete.xml" };
				foreach (string file in files)
					Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(samples, file)));
				File.WriteAllText(Path.Combine(samples, files[0]), "<batchRequest><addRequest dn='cn=Alice,dc=old,dc=org'/></batchRequest>");
				// Here the old suffix is in upper case, and newSuperior carries it as well; both
				// values get rewritten.
				File.WriteAllText(Path.Combine(samples, files[1]), "<batchRequest><modDNRequest dn='CN=Bob,DC=old,DC=org' newSuperior='ou=People,dc=old,dc=org'/></batchRequest>");
				File.WriteAllText(Path.Combine(samples, files[2]), "<batchRequest><searchRequest dn='dc=old,dc=org'><filter/></searchRequest></batchRequest>");
				File.WriteAllText(Path.Combine(samples, files[3]), "<batchRequest><delRequest dn='cn=Carol,ou=Staff,dc=old,dc=org'/></batchRequest>");
				File.WriteAllText(Path.Combine(samples, "sample.config"), "<sample><server>old</server><name>old</name></sample>");
				InstalledIn(workspace);
				// Each dn keeps its leading components, and this value replaces its old suffix.
				// For example, cn=X,dc=old,dc=org becomes cn=X followed by this value.
				Type("txtDN", "DC=fabrikam,DC=com");

				Assert.Equal(new[] { "Launch the samples Now?" },
					Helpers.AnsweringMessageBoxes(() => Helpers.Click(form, "cmdModifySamples"), DialogResult.No));

				Func<string, string, string> attribute = (file, name) => Load(Path.Combine(samples, file)).DocumentElement.FirstChild.Attributes[name].Value;
				Assert.Equal("cn=Alice,DC=fabrikam,DC=com", attribute(files[0], "dn"));
				Assert.Equal("CN=Bob,DC=fabrikam,DC=com", attribute(files[1], "dn"));
				Assert.Equal("ou=People,DC=fabrikam,DC=com", attribute(files[1], "newSuperior"));
				Assert.Equal("DC=fabrikam,DC=com", attribute(files[2], "dn"));
				Assert.Equal("cn=Carol,ou=Staff,DC=fabrikam,DC=com", attribute(files[3], "dn"));
				var config = Load(Path.Combine(samples, "sample.config")).DocumentElement;
				Assert.Equal(Text("txtServerName"), config.FirstChild.InnerText);
				// sample.config receives the server name box and the default logical name.
				Assert.Equal("dsml", config.LastChild.InnerText);
				Assert.Equal("Completed", Text("Step3Status"));
				Assert.True(Enabled("cmdTest"));
			}
		}

		[Fact]
		public void Step3WithoutSamplesShowsTheErrorAndStaysNotCompleted()
		{
			using (var workspace = new Workspace())
			{
				InstalledIn(workspace);
				var shown = Helpers.AnsweringMessageBoxes(() => Helpers.Click(form, "cmdModifySamples"));
				Assert.Single(shown);
				// The workspace has no documents folder, so reading the samples fails and that
				// error's message is shown.
				Assert.StartsWith("Could not find a part of the path", shown[0]);
				Assert.Equal("[Not Completed]", Text("Step3Status"));
			}
		}

		[Fact]
		public void TestingReportsConnectionConfigurationAndSuccess()
		{
			using (var workspace = new Workspace())
			{
				// Putting the port in the server name points the form's URL at this workspace's
				// port.
				Type("txtServerName", "127.0.0.1:" + workspace.Port);
				Type("txtADServerName", "localhost");
				Helpers.Click(form, "cmdModifyConfig"); // step 2 writes dsmlv2.config for /dsml/adssoap.dll
				// Nothing is listening yet, so the test reports the refused connection.
				Assert.Equal(new[] { "Error: ConnectFailure (Connection refused)" },
					Helpers.AnsweringMessageBoxes(() => Helpers.Click(form, "cmdTest")));

				// Passing null keeps the dsmlv2.config that step 2 wrote; the server reads it from
				// this same folder on each request.
				workspace.StartStandIn(null);
				Assert.Equal(new[] { "Connected succesfully!" }, Helpers.AnsweringMessageBoxes(() => Helpers.Click(form, "cmdTest")));

				// The URL becomes /other/adssoap.dll, which the config does not name. The server
				// answers with an errorResponse of type other that holds this path, and the form
				// shows that response.
				Type("txtLogicalName", "other");
				var shown = Helpers.AnsweringMessageBoxes(() => Helpers.Click(form, "cmdTest"));
				Assert.Single(shown);
				Assert.StartsWith("Failed with error message: <errorResponse type=\"other\"", shown[0]);
				Assert.Contains("/other/adssoap.dll", shown[0]);
			}
		}
	}
}
