// STAND-IN for the screen-capture program's type library SNAGITLib, which can't be had: only the
// interfaces and enums that CAIMOutput and CAIMPackage use, with the signatures they implement or call.
using System;

namespace SNAGITLib {
    public enum componentInitializeType { componentInitializeLoad }

    public enum componentTerminateType { componentTerminateUnload }

    public enum snagImageFileType { snagImageFileTypePNG }

    public interface IComponent {
    }

    public interface IComponentInitialize {
        void InitializeComponent(object obj, IComponent component, componentInitializeType type);
    }

    public interface IComponentTerminate {
        void TerminateComponent(componentTerminateType termType);
    }

    public interface IOutput {
        void Output();
    }

    public interface IOutputMenu {
        string GetOutputMenuData();
        void SelectOutputMenuItem(string id);
    }

    public interface IPackageOptionsUI {
        void ShowPackageOptionsUI();
    }

    public interface IComponentWantsCategoryPreferences {
        void SetComponentCategoryPreferences(SnagItOutputPreferences prefs);
    }

    public interface IPackageSetup {
        void Install();
        void Uninstall();
    }

    public interface SnagItOutputPreferences {
        void PackageDir(out string dir);
        void PreferencesDir(out string dir);
    }

    public interface ISnagItDocument {
    }

    public interface ISnagItOutputOptions {
    }

    public interface ISnagItImageDocument {
    }

    public interface ISnagItImageDocumentSave {
        void SaveToFile(ref string fileName, snagImageFileType fileType, object options);
    }

    public interface ISnagIt {
        ISnagItDocument SelectedDocument { get; }
        ISnagItOutputOptions CurrentOutputOptions { get; }
        int TopLevelHWnd { get; }
    }
}
