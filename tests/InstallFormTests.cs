using System;
using System.Windows.Forms;
using DSFWInstall;
using Xunit;

namespace Tests
{
	public class InstallFormTests : IDisposable
	{
		readonly InstallForm form = new InstallForm();

		public InstallFormTests()
		{
			form.Show(); // raises Load, as Application.Run does
		}

		public void Dispose()
		{
			form.Dispose();
		}

		string Text(string control) => Helpers.Field<Control>(form, control).Text;

		bool Enabled(string control) => Helpers.Field<Control>(form, control).Enabled;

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
			Helpers.Field<TextBox>(form, "txtServerName").Text = "web01";
			Helpers.Field<TextBox>(form, "txtLogicalName").Text = "dir";
			Assert.Equal("http://web01/dir/adssoap.dll", Text("txtUrl"));
			Helpers.Field<TextBox>(form, "txtLogicalName").Text = "";
			Assert.Equal("http://web01/adssoap.dll", Text("txtUrl"));
			Helpers.Field<TextBox>(form, "txtServerName").Text = "";
			Assert.Equal("[Not Available]", Text("txtUrl"));
		}

		[Fact]
		public void Step1WithoutRegistryShowsItsErrorAndStaysNotCompleted()
		{
			var shown = Helpers.AnsweringMessageBoxes(() => Helpers.Click(form, "cmdCreate"));
			Assert.Single(shown);
			Assert.Equal("The method or operation is not implemented.", shown[0]); // Mono has no remote registry
			Assert.Equal("[Not Completed]", Text("Step1Status"));
			Assert.False(Enabled("cmdModifyConfig"));
			Assert.True(Enabled("cmdCreate"));
		}

		[Fact]
		public void ResetGoesBackToStep1AndCloseClosesTheForm()
		{
			Helpers.Field<Label>(form, "Step2Status").Text = "Completed";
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
	}
}
