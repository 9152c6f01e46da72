using System.Runtime.InteropServices;

namespace CyreVan.AISearch {
  internal static partial class FolderPicker {
    // The shell's File Open dialog (CLSID_FileOpenDialog). Where COM is missing, as under Mono,
    // creating it throws and Pick falls back to FolderBrowserDialog.
    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialogRCW { }
  }
}
