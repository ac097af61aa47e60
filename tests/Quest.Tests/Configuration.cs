using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Xunit;

namespace Quest.Tests
{
	public class ConfigurationTests
	{
		[Fact]
		public void S2_IniFileKeepsSectionsAndEscapedValues()
		{
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
			try
			{
				using (var ini = new IniFile(path))
				{
					ini.WriteString("Window/Text", "a\r\nb 100%");
					ini.WriteInt32("Window/Width", 640);
					ini.WriteString("Other/Padded", " x ");
					ini.WriteString("Plain", "top");
				}
				// CR, LF and % are written as percent escapes, so the value keeps to one line.
				Assert.Contains("Text=a%0D%0Ab 100%25", File.ReadAllText(path));

				using (var ini = new IniFile(path))
				{
					Assert.Equal("a\r\nb 100%", ini.ReadString("Window/Text", null));
					// A backslash separates the section as a slash does.
					Assert.Equal(640, ini.ReadInt32("Window\\Width", 0));
					// Leading and trailing spaces survive the round trip.
					Assert.Equal(" x ", ini.ReadString("Other/Padded", null));
					// A key without a section works too.
					Assert.Equal("top", ini.ReadString("Plain", null));
					Assert.Equal("640", ini.ReadSection("Window")["Width"]);
					Assert.Equal("none", ini.ReadString("Missing/Key", "none"));
					ini.Delete("Window/Width");
				}

				using (var ini = new IniFile(path))
					Assert.Equal(-1, ini.ReadInt32("Window/Width", -1));

				// A file that another holds open when the settings load is not saved over.
				IniFile locked;
				using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
					locked = new IniFile(path);
				locked.WriteInt32("Window/Height", 480);
				locked.Dispose();
				Assert.Contains("Plain=top", File.ReadAllText(path));
			}
			finally
			{
				File.Delete(path);
			}
		}

		/// <summary>
		/// Points CommandLine's cached reader at the given arguments, through the reader's own
		/// constructor for an argument array.
		/// </summary>
		static void SetCommandLine(params string[] args)
		{
			// This reaches private names, Reader and pReader, so renaming them in CommandLine
			// breaks the helper.
			var readerType = typeof(CommandLine).GetNestedType("Reader", BindingFlags.NonPublic);
			var reader = Activator.CreateInstance(readerType, BindingFlags.Instance | BindingFlags.Public, null, new object[] { args }, null);
			typeof(CommandLine).GetField("pReader", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, reader);
		}

		[Fact]
		public void S3_CommandLineSplitsSwitchesFromArguments()
		{
			// Switches start with / or -. A value follows the first ':' or '=', so "a:b" stays
			// whole. A trailing + or - gives a boolean, and a bare switch is true.
			SetCommandLine("data.zip", "/out:a:b", "-v+", "-q-", "-Flag", "-n=42", "-f=1.5", "second");
			try
			{
				Assert.Equal(new[] { "data.zip", "second" }, CommandLine.Args);
				Assert.Equal("data.zip second", CommandLine.Command);
				// Switch names match in any case.
				Assert.Equal("a:b", CommandLine.GetString("OUT"));
				Assert.True(CommandLine.GetBoolean("v"));
				Assert.False(CommandLine.GetBoolean("q", true));
				Assert.True(CommandLine.GetBoolean("flag"));
				Assert.Equal(42, CommandLine.GetInt32("n"));
				Assert.Equal(1.5f, CommandLine.GetSingle("f"));
				Assert.Null(CommandLine.GetString("missing"));
				Assert.Equal(7, CommandLine.GetInt32("missing", 7));
			}
			finally
			{
				// The command line is static, so it is reset for the other tests.
				SetCommandLine();
			}
		}
	}
}
