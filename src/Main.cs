/*
 * Parses an extract or update command line, runs that operation on the BAML files with a parser
 * made for the code base, and destroys the parser even if the operation throws.
 */
using System;

// The parser handle that CreateParser hands out.
internal struct CBamlParser
{
}

internal partial class Module1
{
	[STAThread]
	internal static unsafe int Main(string[] args)
	{
		bool extract = args.Length == 4 && args[0] == "extract";
		if (!extract && !(args.Length == 5 && args[0] == "update"))
		{
			Console.Error.WriteLine("usage: NetResExe extract <codeBase> <srcBamlFile> <tmpFile>");
			Console.Error.WriteLine("       NetResExe update <codeBase> <srcBamlFile> <dstBamlFile> <tmpFile>");
			return 1;
		}
		CBamlParser parser;
		// For extract, args[3] is also the last argument, so dstBamlFile and tmpFile pin the same
		// string; only update reads dstBamlFile.
		fixed (char* codeBase = args[1], srcBamlFile = args[2], dstBamlFile = args[3], tmpFile = args[args.Length - 1])
		{
			CBamlParser* t = CreateParser(&parser, codeBase);
			try
			{
				if (extract)
				{
					ExtractResources(t, srcBamlFile, tmpFile);
				}
				else
				{
					UpdateResources(t, srcBamlFile, dstBamlFile, tmpFile);
				}
			}
			finally
			{
				DestroyParser(t);
			}
		}
		return 0;
	}
}
