/*
 * Implements a COM-visible SnagIt output component that saves the selected capture as a numbered
 * PNG in the preferences folder and hands that file to a separate tray helper process.
 * SetComponentCategoryPreferences fills in the package and preferences directories and writes the
 * package directory to the registry under Aimpath. Saving, launching the helper and opening help
 * all build their paths from those directories. The settings object is created on first need and
 * reloaded from XML before each use. The second class's Uninstall reads Aimpath back to tell a
 * running helper to close.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Threading;
using SNAGITLib;
using TrayApplication.API;
using TrayApplication.FormObjects;
using Microsoft.Win32;

namespace AIMOutput {
    [ComVisible(true), Guid("2906E823-1DA5-4c33-9C73-7B0D5B68470A"), ClassInterface(ClassInterfaceType.None)]
    public class CAIMOutput : MarshalByRefObject, IComponentInitialize, IComponentTerminate, IOutput, IOutputMenu, IPackageOptionsUI, IComponentWantsCategoryPreferences {
        private string m_dirPrefs;
        /// <summary>
        /// Static, so the package directory set through one instance is seen by every instance in
        /// the process.
        /// </summary>
        private static string m_dirPackage = "";
        private ISnagIt m_pSnagIt;
        /// <summary>
        /// Holds the help window opened by menu item "2". TerminateComponent destroys it if it is
        /// still set.
        /// </summary>
        private IntPtr m_hwndHelp;
        private AolIMSettings _settings;
        private string _fileLocation;
        [DllImport("user32.dll")]
        static extern bool DestroyWindow(IntPtr hWnd);
        [DllImport("hhctrl.ocx", SetLastError = true)]
        private static extern IntPtr HtmlHelp(IntPtr hWndCaller, string helpFile, uint command, int data);
        public CAIMOutput() {
            m_dirPrefs = "";
            this.m_hwndHelp = IntPtr.Zero;
            this._fileLocation = "";
        }

        [ComVisible(true)]
        public void InitializeComponent(object obj, IComponent component, componentInitializeType type) {
            m_pSnagIt = obj as ISnagIt;
        }

        [ComVisible(true)]
        public void TerminateComponent(componentTerminateType termType) {
            if (m_hwndHelp != IntPtr.Zero) {
                DestroyWindow(m_hwndHelp);
            }
        }

        [ComVisible(true)]
        public string GetOutputMenuData() {
            string myLabel = "Send to AIM";
            string optionsLabel = "Options...";
            string helpLabel = "Help";
            string menu = "<menu> <menuitem label=\"" + myLabel + "\" id=\"0\" />";
            menu = menu + "<menuseparator />" +
                   " <menuitem label=\"" + optionsLabel + "\" id=\"1\" />" +
                   " <menuitem label=\"" + helpLabel + "\" id=\"2\" /></menu>";
            return menu;
        }

        [ComVisible(true)]
        public void SelectOutputMenuItem(string id) {
            // Any id other than "0", "1" or "2" is ignored.
            if (id == "0") // Output
            {
                Output();
            } else if (id == "1") {
                ShowOptions();
            } else if (id == "2") {
                var hwnd = (IntPtr)m_pSnagIt.TopLevelHWnd;
                m_hwndHelp = HtmlHelp(hwnd, m_dirPackage + @"\AIMOutputHelp.chm", 0, 0);
            }
        }

        [ComVisible(true)]
        public void ShowPackageOptionsUI() {
            ShowOptions();
        }

        /// <summary>
        /// Finds the first unused file name, starting from the stored ImageNumber, and saves the
        /// next number back to XML before saving the image. For example, if ImageNumber is 5 and
        /// SnagItCapture5.png exists but SnagItCapture6.png does not, the capture goes to file 6
        /// and ImageNumber becomes 7.
        /// </summary>
        public string SaveScreenCapture() {
            ISnagItDocument doc;
            ISnagItOutputOptions options;
            doc = m_pSnagIt.SelectedDocument;
            options = m_pSnagIt.CurrentOutputOptions;
            ISnagItImageDocument imageDoc;
            ISnagItImageDocumentSave savableDoc;

            imageDoc = doc as ISnagItImageDocument;
            savableDoc = imageDoc as ISnagItImageDocumentSave;
            string fileLocation = "";
            if (!Directory.Exists(m_dirPrefs)) {
                Directory.CreateDirectory(m_dirPrefs);
            }

            if (_settings == null) {
                _settings = new AolIMSettings();
            }

            _settings.PreferenceDirectory = m_dirPrefs;
            _settings.ReadXmlSettings();
            var nextPictureNumber = _settings.ImageNumber;
            // The loop ends only once a file name that does not exist yet is found.
            do {
                fileLocation = m_dirPrefs + "\\SnagItCapture" + nextPictureNumber + ".png";
                if (!File.Exists(fileLocation)) {
                    _settings.ImageNumber = ++nextPictureNumber;
                    _settings.WriteXmlSettings();
                    break;
                } else {
                    nextPictureNumber++;
                }
            } while (true);

            // The path is passed by reference, so the value returned is whatever SaveToFile leaves
            // in fileLocation.
            savableDoc.SaveToFile(ref fileLocation, snagImageFileType.snagImageFileTypePNG, null);
            return fileLocation;
        }

        [ComVisible(true)]
        public void Output() {
            _fileLocation = SaveScreenCapture();
            var exeLocation = m_dirPackage + "AIMTrayApplication.exe";
            // Each argument is quoted so paths with spaces reach the helper as three separate
            // arguments: image, preferences folder, package folder. The package folder goes without
            // its closing backslash, which would escape the closing quote; the helper adds its own.
            var cl = "\"" + _fileLocation + "\" \"" + m_dirPrefs + "\" \"" + m_dirPackage.TrimEnd('\\') + "\"";
            // If no helper is running, it is first started without arguments. After a 500 ms
            // pause, the second start passes the capture.
            if (Process.GetProcessesByName("AIMTrayApplication").Length == 0) {
                Process.Start(exeLocation);
                Thread.Sleep(500);
            }

            Process.Start(exeLocation,cl);
        }

        [ComVisible(true)]
        public void ShowOptions() {
            if (_settings == null) {
                _settings = new AolIMSettings();
            }

            _settings.PreferenceDirectory = m_dirPrefs;
            // Reloaded every time, so the dialog reflects what is currently saved in the
            // preferences folder.
            _settings.ReadXmlSettings();
            var options = new Options(_settings);
            options.ShowDialog();
        }

        [ComVisible(true)]
        public void SetComponentCategoryPreferences(SnagItOutputPreferences prefs) {
            // Both directories arrive through out parameters and are used by saving, launching and
            // help.
            prefs.PackageDir(out m_dirPackage);
            prefs.PreferencesDir(out m_dirPrefs);

            // Opens the key as writable so the package directory can be stored for Uninstall to
            // read later.
            var path = Registry.CurrentUser.OpenSubKey("Software\\TechSmith\\SnagIt", true);

            path.SetValue("Aimpath", m_dirPackage);
            path.Close();

            if (!Directory.Exists(m_dirPrefs)) {
                Directory.CreateDirectory(m_dirPrefs);
            }

            // Only creates the settings object. Reading from XML happens later, in
            // SaveScreenCapture and ShowOptions, after PreferenceDirectory is set.
            if (_settings == null) {

                _settings = new AolIMSettings();
            }

        }

    }

    [ComVisible(true), Guid("F996CDA6-E82D-4745-8116-06FF7CC6B9E2"), ClassInterface(ClassInterfaceType.None)]
    public class CAIMPackage : MarshalByRefObject, IPackageSetup {
        public CAIMPackage() {
        }

        [ComVisible(true)]
        public void Install() {
        }

        /// <summary>
        /// Acts only when a helper is running and Aimpath is set. It starts the helper with
        /// "close", waits for every helper process to exit, and then deletes Aimpath. Otherwise the
        /// registry value is left in place.
        /// </summary>
        [ComVisible(true)]
        public void Uninstall() {
            var path = Registry.CurrentUser.OpenSubKey("Software\\TechSmith\\SnagIt", true);
            var location = (string)path.GetValue("Aimpath");

            if ((Process.GetProcessesByName("AIMTrayApplication").Length > 0) && !string.IsNullOrEmpty(location)) {
                var runFile = location + "AIMTrayApplication.exe";
                var arguments = "\"close\"";
                Process.Start(runFile,arguments);
                foreach (var helper in Process.GetProcessesByName("AIMTrayApplication")) {
                    helper.WaitForExit();
                }
                path.DeleteValue("Aimpath");
            }
            path.Close();
        }
    }
}
