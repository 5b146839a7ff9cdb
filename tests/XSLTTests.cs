/*
 * The tests start the built converter under mono in a fresh temporary folder holding copies of the
 * data files, capture its standard error and exit code, and compare the written out.xml with the
 * expected text. xUnit creates a new class instance for each test, so each test gets its own
 * folder, and Dispose deletes that folder. Run stores the exit code in a field, so each check of
 * exitCode refers to the most recent Run call before it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace XSLT.NET.Tests
{
	// Runs the built xslt.net.exe with mono in a temporary folder, as a user runs it.
	public class XSLTTests : IDisposable
	{
		/// <summary>
		/// The result is expected to start with this declaration, with no line break before the
		/// root element.
		/// </summary>
		private const string Declaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

		/// <summary>
		/// Relative paths in the arguments resolve against this folder because Run makes it the
		/// working directory.
		/// </summary>
		private readonly string dir = Directory.CreateTempSubdirectory().FullName;

		private int exitCode;

		public XSLTTests()
		{
			// The tests can name these copied files without a folder.
			foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
			{
				File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
			}
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		private string Run(params string[] args)
		{
			// Prepend makes the exe path mono's first argument. Only standard error is redirected.
			ProcessStartInfo info = new ProcessStartInfo("mono", args.Prepend(Path.Combine(AppContext.BaseDirectory, "xslt.net.exe"))) { WorkingDirectory = dir, RedirectStandardError = true };
			using (Process process = Process.Start(info))
			{
				// Standard error is read to the end before WaitForExit, so a child process that
				// fills the pipe cannot block both processes.
				string error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				exitCode = process.ExitCode;
				// Trimming the trailing newline lets the tests compare messages exactly.
				return error.TrimEnd();
			}
		}

		private string Result()
		{
			return File.ReadAllText(Path.Combine(dir, "out.xml"));
		}

		/// <summary>
		/// Each case either leaves -out without a value or replaces one required switch with -in.
		/// </summary>
		[Theory]
		[InlineData("-xml", "example.xml", "-xsl", "example.xsl", "-out")]
		[InlineData("-in", "example.xml", "-xsl", "example.xsl", "-out", "out.xml")]
		[InlineData("-xml", "example.xml", "-in", "example.xsl", "-out", "out.xml")]
		[InlineData("-xml", "example.xml", "-xsl", "example.xsl", "-in", "out.xml")]
		public void Usage_GoesToStandardErrorAndWritesNothing(params string[] args)
		{
			Assert.Contains("xslt.net.exe -xml xmlFile -xsl xslFile -out resultFile [param=value...]", Run(args));
			Assert.Equal(1, exitCode);
			Assert.False(File.Exists(Path.Combine(dir, "out.xml")));
		}

		[Fact]
		public void Transform_OverwritesResultWithXml()
		{
			// The old file is longer than the result, so any leftover tail from it would show in
			// the comparison.
			File.WriteAllText(Path.Combine(dir, "out.xml"), new string('x', 500));

			Assert.Equal("", Run("-xml", "example.xml", "-xsl", "example.xsl", "-out", "out.xml"));
			Assert.Equal(0, exitCode);
			Assert.Equal(Declaration + "<catalog title=\"Books\" count=\"2\" />", Result());
		}

		[Fact]
		public void Parameters_ReachStylesheetAndMalformedOnesAreSkipped()
		{
			// "title" has no '=' and "title=a=b" has two, so both are skipped. Only title=Novels
			// reaches the stylesheet.
			Assert.Equal("", Run("-xml", "example.xml", "-xsl", "example.xsl", "-out", "out.xml", "title", "title=Novels", "title=a=b"));
			Assert.Equal(Declaration + "<catalog title=\"Novels\" count=\"2\" />", Result());

			// Passing the same name twice yields a single-line error that names the parameter.
			string error = Run("-xml", "example.xml", "-xsl", "example.xsl", "-out", "out.xml", "title=a", "title=b");
			Assert.Contains("'title'", error);
			Assert.DoesNotContain("\n", error);
		}

		[Fact]
		public void Paths_LoseQuotesAndResolveAgainstCurrentDirectory()
		{
			Directory.CreateDirectory(Path.Combine(dir, "sub"));

			// The quotes are stripped and "sub/../" is resolved. The sub folder is created so that
			// this path exists.
			Assert.Equal("", Run("-xml", "\"example.xml\"", "-xsl", "\"sub/../example.xsl\"", "-out", "\"out.xml\""));
			Assert.StartsWith(Declaration + "<catalog", Result());
			// The message shows the full normalized path, without "sub/..".
			Assert.Equal("Could not find file \"" + Path.Combine(dir, "missing.xml") + "\"", Run("-xml", "sub/../missing.xml", "-xsl", "example.xsl", "-out", "out.xml"));
		}

		[Fact]
		public void Stylesheet_ReadsDocumentsRunsScriptAndExpandsOnlyInternalEntities()
		{
			File.WriteAllText(Path.Combine(dir, "secret.txt"), "secret");
			// Only the internal entity co should expand. The external entity ext should leave
			// nothing between the brackets.
			File.WriteAllText(Path.Combine(dir, "in.xml"), "<!DOCTYPE a [<!ENTITY co \"Acme\"><!ENTITY ext SYSTEM \"secret.txt\">]><a>&co;[&ext;]</a>");
			File.WriteAllText(Path.Combine(dir, "features.xsl"),
				"<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:msxsl=\"urn:schemas-microsoft-com:xslt\" xmlns:u=\"urn:u\" exclude-result-prefixes=\"msxsl u\">" +
				"<msxsl:script language=\"C#\" implements-prefix=\"u\">public string up(string s) { return s.ToUpper(); }</msxsl:script>" +
				"<xsl:template match=\"/\"><r><xsl:value-of select=\"u:up(document('example.xml')/books/book)\"/>|<xsl:value-of select=\"a\"/></r></xsl:template>" +
				"</xsl:stylesheet>");

			Assert.Equal("", Run("-xml", "in.xml", "-xsl", "features.xsl", "-out", "out.xml"));
			// EMMA shows that document() loaded example.xml and that the C# script ran on it.
			Assert.Equal(Declaration + "<r>EMMA|Acme[]</r>", Result());
		}

		[Fact]
		public void Errors_AreOneMessageOnStandardError()
		{
			string xsl = Path.Combine(dir, "bad.xsl");
			File.WriteAllText(xsl, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">\n<xsl:template match=\"/\"><xsl:value-of select=\"zz:f()\"/></xsl:template></xsl:stylesheet>");
			File.WriteAllText(Path.Combine(dir, "broken.xml"), "<a><b></a>");

			Assert.Matches("^" + Regex.Escape(xsl) + @" \(2,\d+\): Prefix 'zz' is not defined\.$", Run("-xml", "example.xml", "-xsl", "bad.xsl", "-out", "out.xml"));
			string result = Path.Combine(dir, "no", "out.xml");
			// The folder "no" does not exist, so the output file cannot be created.
			Assert.Equal("Can't create output file " + result + ". The following error has occured: Could not find a part of the path \"" + result + "\".", Run("-xml", "example.xml", "-xsl", "example.xsl", "-out", "no/out.xml"));
			Assert.Equal("Could not find file \"" + Path.Combine(dir, "missing.xsl") + "\"", Run("-xml", "example.xml", "-xsl", "missing.xsl", "-out", "out.xml"));
			// This checks the exit code of the missing-stylesheet run only.
			Assert.Equal(1, exitCode);
			Assert.Equal("The 'b' start tag on line 1 position 5 does not match the end tag of 'a'. Line 1, position 9.", Run("-xml", "broken.xml", "-xsl", "example.xsl", "-out", "out.xml"));
		}
	}
}
