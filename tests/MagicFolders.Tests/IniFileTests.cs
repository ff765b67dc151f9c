/*
 * Tests of IniFile reading, typed lookups, writing and mapping of configuration objects. xUnit
 * builds a new class instance for each test, so each test gets its own Test.ini in a fresh
 * temporary folder. Most tests go through Read, which writes the given text to that file and then
 * parses it.
 */
using System;
using System.Globalization;
using System.IO;
using IncludeDotNet;
using Xunit;

namespace MagicFolders.Tests
{
	public class IniFileTests
	{
		/// <summary>
		/// A random folder for each instance means no two tests share or see each other's ini file.
		/// </summary>
		private readonly string _path = Path.Combine(TestFolders.New(), "Test.ini");

		/// <summary>
		/// The file is written before the IniFile is constructed, so Read always parses exactly the
		/// given text.
		/// </summary>
		private IniFile Read(string text)
		{
			File.WriteAllText(this._path, text);
			var ini = new IniFile(this._path);
			ini.Read();
			return ini;
		}

		[Fact]
		public void Read_skips_comments_and_splits_at_the_first_equals_sign()
		{
			// In this text the section "[Folder 1]" comes back as "Folder1" and is still found as
			// "folder 1", so names lose the space and match without regard to case. " Command =
			// a=b " yields "a=b", trimmed and split at the first '=' only. "#Command = c" does not
			// override it, and "Empty =" and "NoValue" both fall back to the default.
			IniFile ini = this.Read("# a comment\n[Folder 1]\n  Command = a=b \n#Command = c\nEmpty =\nNoValue\n\n[second]\nX=1\n");
			// Sections are listed in the order they appear in the file.
			Assert.Equal(new[] { "Folder1", "second" }, ini.GetSections());
			Assert.Equal("a=b", ini.GetParameter("folder 1", "COMMAND", "missing", false));
			Assert.Equal("missing", ini.GetParameter("Folder1", "Empty", "missing", false));
			Assert.Equal("missing", ini.GetParameter("Folder1", "NoValue", "missing", false));
		}

		[Fact]
		public void GetParameter_converts_to_the_requested_type()
		{
			// The default passed in picks the result type: bool, the MagicFolder.Action enum or
			// int.
			IniFile ini = this.Read("[S]\nYes = yes\nTrue = True\nJa = j\nOne = 1\nNo = no\nZero = 0\nAction = copytomanualtarget\nBad = Copy\nInt = 42\n");
			// "yes", "True", "j" and "1" all read as true; "no" and "0" read as false.
			foreach (string key in new[] { "Yes", "True", "Ja", "One" })
			{
				Assert.True(ini.GetParameter("S", key, false, false), key);
			}
			Assert.False(ini.GetParameter("S", "No", true, false));
			Assert.False(ini.GetParameter("S", "Zero", true, false));
			// Enum names match without regard to case, so "copytomanualtarget" finds
			// CopyToManualTarget, while "Copy" is no member name and gives the default.
			Assert.Equal(MagicFolder.Action.CopyToManualTarget, ini.GetParameter("S", "Action", MagicFolder.Action.None, false));
			Assert.Equal(MagicFolder.Action.None, ini.GetParameter("S", "Bad", MagicFolder.Action.None, false));
			Assert.Equal(42, ini.GetParameter("S", "Int", 0, false));
			// A missing key returns the default when failIfMissing is false.
			Assert.Equal(5, ini.GetParameter("S", "Missing", 5, false));
		}

		[Fact]
		public void GetParameter_with_failIfMissing_names_what_is_missing()
		{
			// An empty file counts as missing or unreadable as soon as a value is demanded.
			Assert.Contains("is missing or unreadable", Assert.Throws<InvalidOperationException>(() => this.Read("").GetParameter("S", "K", 0, true)).Message);
			IniFile ini = this.Read("[S]\nK = 1\n");
			Assert.StartsWith("Missing section [T]", Assert.Throws<InvalidOperationException>(() => ini.GetParameter("T", "K", 0, true)).Message);
			// The message names the expected type as "int32", taken from the type of the default.
			Assert.StartsWith("Missing int32 value \"L\" in section [S]", Assert.Throws<InvalidOperationException>(() => ini.GetParameter("S", "L", 0, true)).Message);
			Assert.Equal(1, ini.GetParameter("S", "K", 0, true));
		}

		[Fact]
		public void Write_stores_what_SetParameter_set_and_Read_reads_it_back()
		{
			var ini = new IniFile(this._path);
			// Writing before any SetParameter throws.
			Assert.Throws<InvalidOperationException>(() => ini.Write());
			ini.SetParameter("First", "Count", 1);
			// Setting "count" replaces the value of "Count" but keeps the first spelling of the
			// key, as the expected file text shows.
			ini.SetParameter("First", "count", 2);
			// "Sec-ond" is stored as "Second", because the default pattern strips the '-'.
			ini.SetParameter("Sec-ond", "On", true);
			ini.Write();
			// The written form is "key = value" with '\n' line ends and a blank line between
			// sections.
			Assert.Equal("[First]\nCount = 2\n\n[Second]\nOn = True\n", File.ReadAllText(this._path));
			ini.Read();
			Assert.Equal(2, ini.GetParameter("First", "Count", 0, true));
		}

		[Fact]
		public void SetKeyNameReplacePattern_changes_which_characters_names_keep()
		{
			var ini = new IniFile(this._path);
			// The pattern matches the characters to remove; with the space allowed, "My Folder!"
			// only loses the '!'.
			ini.SetKeyNameReplacePattern("[^a-zA-Z0-9_ ]");
			ini.SetParameter("My Folder!", "Key", "v");
			Assert.Equal(new[] { "My Folder" }, ini.GetSections());
		}

		public class Child
		{
			public bool Flag { get; set; }
		}

		public class Settings
		{
			public string Name { get; set; }

			public double Ratio { get; set; }

			public Child Options { get; set; } = new Child();
		}

		[Fact]
		public void A_configuration_object_is_written_and_read_with_one_level_of_child_sections()
		{
			// Simple properties go to the section named by NameOfRootSection, and a child object
			// gets a section named after its property.
			var ini = new IniFile(this._path) { NameOfRootSection = "Main" };
			ini.Write(new Settings { Name = "n", Ratio = 1.5, Options = { Flag = true } });
			Assert.Equal("[Main]\nName = n\nRatio = 1.5\n\n[Options]\nFlag = True\n", File.ReadAllText(this._path));

			var read = new Settings();
			ini.Read(read);
			Assert.Equal("n", read.Name);
			Assert.Equal(1.5, read.Ratio);
			Assert.True(read.Options.Flag);
			// Reading into an object leaves GetSections empty.
			Assert.Empty(ini.GetSections());
			// A null child object makes Write throw.
			Assert.Throws<InvalidOperationException>(() => ini.Write(new Settings { Options = null }));

			// A comma-decimal culture writes and reads the same invariant form.
			CultureInfo culture = CultureInfo.CurrentCulture;
			// The culture is restored in finally so that later tests keep the original culture
			// even if an assert fails.
			try
			{
				CultureInfo.CurrentCulture = new CultureInfo("de-DE");
				ini.Write(new Settings { Ratio = 2.5 });
				ini.Read(read);
				Assert.Equal(2.5, read.Ratio);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void The_obsolete_ParseSection_and_GetParameters_read_one_section_as_strings()
		{
			IniFile ini = this.Read("[S]\nA = 1\n#B = 2\n[T]\nC = 3\n");
#pragma warning disable CS0618
			// Section lookup ignores case, and commented lines stay in the result with the '#' as
			// part of the key.
			Assert.Equal("1", ini.ParseSection("s")["A"]);
			Assert.Equal("2", ini.ParseSection("S")["#B"]);
			// A section ends at the next section header.
			Assert.Equal(new[] { "C" }, ini.ParseSection("T").Keys);
			// GetParameters returns "1" only, so it leaves out the "#B" line that ParseSection
			// keeps.
			Assert.Equal(new[] { "1" }, ini.GetParameters<string>("S").Values);
#pragma warning restore CS0618
		}
	}
}
