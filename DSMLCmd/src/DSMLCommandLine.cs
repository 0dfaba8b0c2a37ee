/*
 * Parses the command line into a service URL, an input file and an optional output file, then
 * passes them to DSMLProcess and calls DoIt to post the request and write the reply.
 */
using System;
using System.Xml.Serialization;

namespace DSMLCmd
{
	/// <summary>
	/// invoke this program in the following way:
	/// DSMLCmd http://myserver/dsml/adssoap.dll add.xml
	/// DSMLCmd http://fabrikam.com/dsml/adssoap.dll search.xml result.xml
	/// </summary>
	class DSMLCommandLine
	{
        [STAThread()]
        static void Main(string[] args)
		{
            // With fewer than two arguments, it prints usage and exits without contacting any
            // server.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: DSMLCmd url inputFile [outputFile]");
                Console.WriteLine("Examples: ");
                Console.WriteLine("DSMLCmd http://myserver/dsml/adssoap.dll add.xml");
                Console.WriteLine("DSMLCmd http://fabrikam.com/dsml/adssoap.dll search.xml result.xml");
                return;
            }

            // A null outputFile makes DSMLProcess write the response to the console.
            string outputFile = null;
            if (args.Length >= 3)
            {
                outputFile = args[2];
            }

            Uri site;
            // A malformed URL makes the Uri constructor throw, so its message is printed and the
            // program exits.
            try
            {
                site = new Uri(args[0]);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return;
            }

            DSMLProcess process = new DSMLProcess(site, args[1], outputFile);
            process.DoIt();
		}
	}
}
