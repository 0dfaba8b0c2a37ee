using System;
using Xunit;

namespace Tests
{
	public class DSMLCmdTests
	{
		static readonly Type Program = System.Reflection.Assembly.Load("DSMLCmd").GetType("DSMLCmd.DSMLCommandLine");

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
