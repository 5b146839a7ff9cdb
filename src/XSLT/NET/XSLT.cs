/*
 * Runs one XSL transformation from the command line. Main checks the flag positions, turns
 * trailing name=value arguments into stylesheet parameters and resolves the three paths. It then
 * opens the input reader, compiles the stylesheet, creates the output writer and transforms, in
 * that order, since each step uses the one before. Each stage rethrows its failure as a plain
 * Exception carrying the file name and position, for the outer catch to print.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Security.Permissions;
using System.Security;

namespace XSLT.NET
{
	class XSLT
	{
		/// <summary>
		/// Only positions 0, 2 and 4 are checked for flags; the values at 1, 3 and 5 may be any
		/// string.
		/// </summary>
		private static bool validateCmdLine(string[] args)
		{
			// Fewer than six arguments means a flag or its value is absent, so the usage text is
			// printed.
			if (args.Length < 6)
			{
				return false;
			}

			if (args[0] != "-xml")
			{
				return false;
			}

			if (args[2] != "-xsl")
			{
				return false;
			}

			if (args[4] != "-out")
			{
				return false;
			}

			return true;
		}

		[STAThread]
		static void Main(string[] args)
		{
			if (!validateCmdLine(args))
			{
				Console.Error.WriteLine("Run a XSL transformation.\n");
				Console.Error.WriteLine("xslt.net.exe -xml xmlFile -xsl xslFile -out resultFile [param=value...]\n");
				Console.Error.WriteLine(" -xml\tThe XML file to be transformed.");
				Console.Error.WriteLine(" -xsl\tThe XSL file to be transformed with.");
				Console.Error.WriteLine(" -out\tThe result XML file.");
				Console.Error.WriteLine("\nExample:");
				Console.Error.WriteLine(" xslt.net -xml \"C:\\Test.xml\" -xsl \"C:\\Test.xsl\" -out \"C:\\Result.xml\"\n");
				Environment.ExitCode = 1;
			}
			else
			{
				try
				{					
					string xml = args[1];
					string xsl = args[3];
					string result = args[5];

					XsltArgumentList xslArg = new XsltArgumentList();
					
					if (args.Length > 6)
					{
						for (int i = 6; i < args.Length; ++i)
						{
							// "mode=fast" becomes parameter mode with value fast in the empty
							// namespace; "a=b=c" splits into three parts and "flag" into one, and
							// both are skipped silently.
							string[] parameter = args[i].Split(new char[] { '=' });
					
							if (parameter.Length == 2)
							{
								xslArg.AddParam(parameter[0], "", parameter[1]);
							}
						}
					}

					// Strips literal double quotes that may surround a path.
					xml = xml.Replace("\"", "");
					xsl = xsl.Replace("\"", "");
					result = result.Replace("\"", "");

					// Relative paths resolve against the current directory; the full path also
					// appears in error messages.
					xml = Path.GetFullPath(xml);
					xsl = Path.GetFullPath(xsl);
					result = Path.GetFullPath(result);

					// XML input
					XmlReader xmlReader = null;
					try
					{
						XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
						// With a null resolver, DTDs are parsed but no external DTD or entity is
						// fetched.
						xmlReaderSettings.DtdProcessing = DtdProcessing.Parse;
						xmlReaderSettings.IgnoreWhitespace = false;
						xmlReaderSettings.XmlResolver = null;

						xmlReader = XmlReader.Create(xml, xmlReaderSettings);
					}
					catch (XmlException xmlEx)
					{
						throw new Exception(String.Format("{0} ({1},{2}): {3}", xml, xmlEx.LineNumber, xmlEx.LinePosition, xmlEx.Message));
					}

					// XSL input
					XmlReader xslReader = null;
					try
					{
						XmlReaderSettings xslReaderSettings = new XmlReaderSettings();
						xslReaderSettings.DtdProcessing = DtdProcessing.Parse;
						xslReaderSettings.IgnoreWhitespace = false;
						xslReaderSettings.XmlResolver = null;

						xslReader = XmlReader.Create(xsl, xslReaderSettings);
					}
					catch (XmlException xmlEx)
					{
						throw new Exception(String.Format("{0} ({1},{2}): {3}", xsl, xmlEx.LineNumber, xmlEx.LinePosition, xmlEx.Message));
					}

					// XSL transformation
					XslCompiledTransform transform = new XslCompiledTransform();
					try
					{
						PermissionSet permissions = new PermissionSet(PermissionState.Unrestricted);
						XmlSecureResolver secureResolver = new XmlSecureResolver(new XmlUrlResolver(), permissions);
						// The two true flags enable the document() function and embedded script;
						// the resolver passed to Load fetches imports and includes.
						XsltSettings settings = new XsltSettings(true, true);

						transform.Load(xslReader, settings, secureResolver);
					}
					catch (XsltException xsltEx)
					{
						// A wrapped error shows its inner message in place of the outer one.
						if (xsltEx.InnerException != null)
						{
							throw new Exception(String.Format("{0} ({1},{2}): {3}", xsl, xsltEx.LineNumber, xsltEx.LinePosition, xsltEx.InnerException.Message));
						}
						else
						{
							throw new Exception(String.Format("{0} ({1},{2}): {3}", xsl, xsltEx.LineNumber, xsltEx.LinePosition, xsltEx.Message));
						}
					}
					finally
					{
						// Closed whether or not compilation succeeded.
						xslReader.Close();
					}

					// Transform result
					XmlWriter writer = null;
					try
					{
						// FileMode.Create truncates an existing file; FileShare.None keeps others
						// out until the writer closes it.
						FileStream fileOutput = new FileStream(result, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
						XmlWriterSettings writerSettings = new XmlWriterSettings();
						// Closing the writer closes the file too, and adds no end tags that a failed
						// transformation left open.
						writerSettings.CloseOutput = true;
						writerSettings.WriteEndDocumentOnClose = false;
						writer = XmlWriter.Create(fileOutput, writerSettings);
					}
					catch (Exception ex)
					{
						throw new Exception(String.Format("Can't create output file {0}. The following error has occured: {1}", result, ex.Message));
					}

					try
					{
						transform.Transform(xmlReader, xslArg, writer);
					}
					catch (XsltException xsltEx)
					{
						throw new Exception(String.Format("{0} ({1},{2}): {3}", xsl, xsltEx.LineNumber, xsltEx.LinePosition, xsltEx.Message));
					}
					finally
					{
						// Runs after success or failure, releasing both files before the error
						// reaches the outer catch.
						writer.Close();
						xmlReader.Close();
					}
				}
				catch (Exception ex)
				{
					// Every failure ends here; only the message is printed, not the stack trace,
					// and the exit code tells the caller that the run failed.
					Console.Error.WriteLine(ex.Message);
					Environment.ExitCode = 1;
				}
			}
		}
	}
}
