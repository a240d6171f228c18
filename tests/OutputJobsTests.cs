/*
 * Tests the capture program's output plug-in by driving CAIMOutput as that program would: Load
 * builds a CaptureHost Host, passes it to InitializeComponent and then to
 * SetComponentCategoryPreferences, and the tests call the menu, options and terminate entry
 * points. Folders sets up fresh package and preference folders before each test. Settings are
 * seeded and read back through AolIMSettings in the preference folder. Sends are expected to throw
 * Win32Exception, because no helper can be started from these package folders; the exception is
 * the test that points the package at Helper.Package and runs the tray helper through Run.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using AIMOutput;
using CaptureHost;
using Microsoft.Win32;
using NUnit.Framework;
using SNAGITLib;
using TrayApplication.API;
using TrayApplication.FormObjects;
using static Tests.Helper;

namespace Tests
{
	/// <summary>
	/// The plug-in's jobs, with CAIMOutput driven the way the capture program drives it. The package
	/// folders here hold no helper, so a send saves the capture and then fails to start one.
	/// </summary>
	[TestFixture]
	public class OutputJobsTests
	{
		/// <summary>
		/// Package folder with a trailing slash; the Aimpath registry value is expected to equal
		/// this string exactly.
		/// </summary>
		private string _package;

		private string _prefs;

		private CAIMOutput Load()
		{
			Host.CreateKey();
			// A new Host per load, with picture.png in a folder of its own, so no capture is
			// shared between tests; the same host is also handed over as the preferences.
			Host host = new Host(Capture(NewFolder(), "picture.png"), _package, _prefs);
			CAIMOutput output = new CAIMOutput();
			output.InitializeComponent(host, host, componentInitializeType.componentInitializeLoad);
			output.SetComponentCategoryPreferences(host);
			return output;
		}

		/// <summary>
		/// Reads the settings file through a fresh instance, so the test sees what was written to
		/// disk rather than what the plug-in holds in memory.
		/// </summary>
		private static AolIMSettings Stored(string prefs)
		{
			AolIMSettings settings = new AolIMSettings { PreferenceDirectory = prefs };
			settings.ReadXmlSettings();
			return settings;
		}

		/// <summary>Runs the menu item; the Options dialog it opens gets the answer.</summary>
		private static string AnswerOptions(Action open, int number, DialogResult answer)
		{
			string shown = null;
			// A Windows Forms timer ticks on the message loop of the modal dialog while open()
			// blocks, so it can fill the dialog and close it; shown records the checkbox and the
			// number as, for example, "True 2".
			Timer timer = new Timer { Interval = 100 };
			timer.Tick += delegate
			{
				Options options = Application.OpenForms.OfType<Options>().FirstOrDefault(f => f.Visible);
				if (options == null)
					return;
				timer.Stop();
				shown = Find<CheckBox>(options, "chk_RememberMe").Checked + " " + Find<NumericUpDown>(options, "num_ImageNumber").Value;
				Find<NumericUpDown>(options, "num_ImageNumber").Value = number;
				Find<Button>(options, answer == DialogResult.OK ? "btn_OK" : "btn_Cancel").PerformClick();
			};
			timer.Start();
			open();
			return shown;
		}

		[SetUp]
		public void Folders()
		{
			_package = NewFolder() + "/";
			_prefs = NewFolder();
		}

		[Test]
		public void MenuOffersSendOptionsAndHelp()
		{
			XmlDocument menu = new XmlDocument();
			menu.LoadXml(Load().GetOutputMenuData());
			Assert.AreEqual("0 Send to AIM|1 Options...|2 Help", string.Join("|", menu.SelectNodes("//menuitem").Cast<XmlElement>().Select(i => i.GetAttribute("id") + " " + i.GetAttribute("label"))));
		}

		[Test]
		public void SendSavesPngsUnderTheFirstFreeNumbersAndRecordsThePackage()
		{
			// Number 3 is stored but SnagItCapture3.png already exists, so the first send is
			// expected to save 4 and the second 5, leaving 6 stored as the next number.
			new AolIMSettings { PreferenceDirectory = _prefs, ImageNumber = 3 }.WriteXmlSettings();
			Capture(_prefs, "SnagItCapture3.png");
			CAIMOutput output = Load();
			// The capture is saved before the helper fails to start, so the exception comes after
			// the file is written.
			Assert.Throws<Win32Exception>(() => output.SelectOutputMenuItem("0"));
			Assert.Throws<Win32Exception>(() => output.SelectOutputMenuItem("0"));
			foreach (string name in new[] { "SnagItCapture4.png", "SnagItCapture5.png" })
				using (Image saved = Image.FromFile(Path.Combine(_prefs, name)))
					Assert.AreEqual("Png 40x30", saved.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png) ? "Png " + saved.Width + "x" + saved.Height : "not a PNG");
			Assert.AreEqual(6, Stored(_prefs).ImageNumber);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\TechSmith\\SnagIt"))
				Assert.AreEqual(_package, key.GetValue("Aimpath"));
		}

		[Test]
		public void SendFromAPackageFolderEndingInABackslashReachesTheRunningHelper()
		{
			Network();
			// Stored credentials let the helper sign on without a log-in dialog, so the picker
			// appears directly.
			new AolIMSettings { PreferenceDirectory = _prefs, RememberMe = true, UserName = "me", Password = "secret" }.WriteXmlSettings();
			// The "." keeps the helper's own folder as the one Mono loads its libraries from.
			_package = Package + ".\\";
			Run(() =>
			{
				Load().SelectOutputMenuItem("0");
				BuddySelector picker = Dialog<BuddySelector>();
				Assert.AreEqual("Logged in as: me", UI(() => Field<Label>(picker, "lbl_LogIn").Text));
			});
		}

		[Test]
		public void OptionsShowTheStoredSettingsAndOkSetsTheNextNumber()
		{
			// OK with 9 stores 9, and the later Cancel with 12 leaves it there; the next send is
			// therefore expected to use SnagItCapture9.png.
			new AolIMSettings { PreferenceDirectory = _prefs, ImageNumber = 2, RememberMe = true }.WriteXmlSettings();
			CAIMOutput output = Load();
			Assert.AreEqual("True 2", AnswerOptions(() => output.SelectOutputMenuItem("1"), 9, DialogResult.OK));
			Assert.AreEqual("True 9", AnswerOptions(output.ShowPackageOptionsUI, 12, DialogResult.Cancel));
			Assert.AreEqual(9, Stored(_prefs).ImageNumber);
			Assert.Throws<Win32Exception>(() => output.SelectOutputMenuItem("0"));
			Assert.IsTrue(File.Exists(Path.Combine(_prefs, "SnagItCapture9.png")));
		}

		[Test]
		public void HelpAsksTheViewerAndTerminateClosesItsWindow()
		{
			// An empty file is enough for the help file to exist in the package folder.
			File.WriteAllText(_package + "AIMOutputHelp.chm", "");
			CAIMOutput output = Load();
			string printed = NativeOutput(() =>
			{
				output.SelectOutputMenuItem("2");
				output.TerminateComponent(componentTerminateType.componentTerminateUnload);
			});
			// _package already ends in a slash, so the expected path holds two of them; the group
			// captures the window handle so that TerminateComponent can be checked to destroy that
			// same window.
			Match shown = Regex.Match(printed, "HtmlHelp: showing " + Regex.Escape(_package) + "/AIMOutputHelp.chm .* in window (0x[0-9a-f]+)");
			Assert.IsTrue(shown.Success, printed);
			StringAssert.Contains("DestroyWindow: " + shown.Groups[1].Value, printed);
		}

		[Test]
		public void UninstallSeesNoHelperUnderMonoAndLeavesThePath()
		{
			// Load records the package path before Uninstall runs.
			Load();
			new CAIMPackage().Uninstall();
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\TechSmith\\SnagIt"))
				Assert.AreEqual(_package, key.GetValue("Aimpath"));
		}
	}
}
