/*
 * Shows the shell's COM file-open dialog in folder mode and returns the chosen folder's
 * file-system path, or null on cancel. Pick sets the dialog's options, title, button label and an
 * optional start folder, shows it, then reads the result item's path. Any exception along the way
 * falls back to FolderBrowserDialog, so callers get a path or null either way.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // The Vista-style folder picker, not the old tree-only
  // FolderBrowserDialog with its single root.
  internal static partial class FolderPicker {
    private const uint FOS_PICKFOLDERS = 0x20, FOS_FORCEFILESYSTEM = 0x40, FOS_PATHMUSTEXIST = 0x800;
    private const uint SIGDN_FILESYSPATH = 0x80058000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr pbc,
      [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

    // shows the picker; returns the chosen folder, or null when cancelled
    public static string Pick(IWin32Window owner, string title, string start) {
      try {
        IFileOpenDialog d = (IFileOpenDialog)new FileOpenDialogRCW();
        // Combined flags: folders instead of files, file-system items only, and the chosen path
        // must exist.
        d.SetOptions(FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
        d.SetTitle(title);
        d.SetOkButtonLabel("Add folder");
        if (!string.IsNullOrEmpty(start) && System.IO.Directory.Exists(start)) {
          // A start folder that cannot become a shell item is ignored, so the dialog opens at its
          // default location instead of switching to the fallback.
          try {
            IShellItem item;
            SHCreateItemFromParsingName(start, IntPtr.Zero,
              typeof(IShellItem).GUID, out item);
            d.SetFolder(item);
          } catch { }
        }
        // Show uses PreserveSig, so a cancel comes back as a nonzero HRESULT rather than an
        // exception, and it ends in null instead of the fallback dialog.
        if (d.Show(owner != null ? owner.Handle : IntPtr.Zero) != 0) return null;
        IShellItem result;
        d.GetResult(out result);
        string path;
        result.GetDisplayName(SIGDN_FILESYSPATH, out path);
        return path;
      } catch {
        // the shell dialog is unavailable in this environment
        using (FolderBrowserDialog fb = new FolderBrowserDialog { Description = title }) {
          if (System.IO.Directory.Exists(start)) fb.SelectedPath = start;
          return fb.ShowDialog(owner) == DialogResult.OK ? fb.SelectedPath : null;
        }
      }
    }

    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog {
      /// <summary>
      /// COM interfaces are matched slot by slot in declaration order, so these entries must keep
      /// the native order; the parameterless ones only hold their slots and are not called here.
      /// </summary>
      [PreserveSig] int Show(IntPtr parent);
      void SetFileTypes(); void SetFileTypeIndex(); void GetFileTypeIndex();
      void Advise(); void Unadvise();
      void SetOptions(uint fos); void GetOptions(out uint fos);
      void SetDefaultFolder(IShellItem si);
      void SetFolder(IShellItem si);
      void GetFolder(out IShellItem si);
      void GetCurrentSelection(out IShellItem si);
      void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
      void GetFileName(out IntPtr name);
      void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
      void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
      void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
      void GetResult(out IShellItem si);
    }
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem {
      void BindToHandler(); void GetParent();
      void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
      void GetAttributes(); void Compare();
    }
  }
}
