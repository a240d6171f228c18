// STAND-IN for the screen-capture program that loads the output plug-in, which can't be had. It does
// for AIMOutput.dll what that program does for an output plug-in, and no more:
//   CaptureHost.exe <image> <menu id> [preferences folder]  prints the output menu, selects the item
//   CaptureHost.exe <image> options [preferences folder]    shows the package's options
//   CaptureHost.exe uninstall                               runs the package's uninstall
// The image file is the capture; the preferences folder defaults to <application data>/CaptureHost.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using AIMOutput;
using Microsoft.Win32;
using SNAGITLib;

namespace CaptureHost {
    public class Host : ISnagIt, ISnagItImageDocument, ISnagItImageDocumentSave, ISnagItDocument, ISnagItOutputOptions, IComponent, SnagItOutputPreferences {
        private readonly string _image;
        private readonly string _packageDir;
        private readonly string _prefsDir;

        public Host(string image, string packageDir, string prefsDir) {
            _image = image;
            _packageDir = packageDir;
            _prefsDir = prefsDir;
        }

        public ISnagItDocument SelectedDocument {
            get { return this; }
        }

        public ISnagItOutputOptions CurrentOutputOptions {
            get { return this; }
        }

        public int TopLevelHWnd {
            get { return 0; }
        }

        // Through a FileStream, which MONO_IOMAP maps, since the plug-in's path holds backslashes.
        public void SaveToFile(ref string fileName, snagImageFileType fileType, object options) {
            using (Image image = Image.FromFile(_image))
            using (FileStream stream = new FileStream(fileName, FileMode.Create)) {
                image.Save(stream, ImageFormat.Png);
            }
        }

        public void PackageDir(out string dir) {
            dir = _packageDir;
        }

        public void PreferencesDir(out string dir) {
            dir = _prefsDir;
        }

        // The capture program owns this key; the plug-in only opens it for writing.
        public static void CreateKey() {
            Registry.CurrentUser.CreateSubKey("Software\\TechSmith\\SnagIt").Close();
        }

        [STAThread]
        public static void Main(string[] args) {
            if (args.Length == 1 && args[0] == "uninstall") {
                new CAIMPackage().Uninstall();
                return;
            }
            string packageDir = Path.GetDirectoryName(typeof(CAIMOutput).Assembly.Location) + Path.DirectorySeparatorChar;
            string prefsDir = args.Length > 2 ? args[2] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaptureHost");
            CreateKey();
            Host host = new Host(Path.GetFullPath(args[0]), packageDir, prefsDir);
            CAIMOutput output = new CAIMOutput();
            output.InitializeComponent(host, host, componentInitializeType.componentInitializeLoad);
            output.SetComponentCategoryPreferences(host);
            if (args[1] == "options") {
                output.ShowPackageOptionsUI();
            } else {
                Console.WriteLine(output.GetOutputMenuData());
                output.SelectOutputMenuItem(args[1]);
            }
            output.TerminateComponent(componentTerminateType.componentTerminateUnload);
        }
    }
}
