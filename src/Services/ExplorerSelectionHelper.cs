/*
 * Returns the full paths of the items selected in the active Explorer window or on the desktop,
 * using the Shell.Application COM object through late binding. GetSelectedFiles reads the
 * foreground window's class to decide whether the desktop is active, then tries sources in order:
 * the desktop if it is active, the foreground Explorer window, the desktop, and finally any shell
 * window. The first source that yields a path wins. ExtractFromDesktop and the window loop both
 * hand a shell view to ExtractSelectedFromBrowser, which appends to one shared list. COM errors
 * are swallowed, so the caller gets an array that may be empty.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TaldeBex.Services
{
    /// <summary>
    /// Holt selektierte Dateien aus dem Windows Explorer über Shell.Application COM.
    /// </summary>
    public static class ExplorerSelectionHelper
    {
        /// <summary>
        /// The FindWindowSW constants: SWC_DESKTOP asks for the desktop window, and
        /// SWFO_NEEDDISPATCH asks for a dispatch object to be returned.
        /// </summary>
        private const int SWC_DESKTOP = 8;
        private const int SWFO_NEEDDISPATCH = 0x00000001;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        public static string[] GetSelectedFiles()
        {
            var files = new List<string>();

            try
            {
                IntPtr foregroundHwnd = GetForegroundWindow();

                var classNameBuilder = new StringBuilder(64);
                if (foregroundHwnd != IntPtr.Zero)
                {
                    GetClassName(foregroundHwnd, classNameBuilder, classNameBuilder.Capacity);
                }

                string className = classNameBuilder.ToString();
                // Progman and WorkerW are the window classes of the desktop, so a match means the
                // desktop is checked before any Explorer window.
                bool isDesktop = className == "Progman" || className == "WorkerW";

                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null)
                    return Array.Empty<string>();

                dynamic shell = Activator.CreateInstance(shellType)!;
                if (shell == null)
                    return Array.Empty<string>();

                dynamic windows = shell.Windows();

                if (isDesktop)
                {
                    ExtractFromDesktop(windows, files);

                    if (files.Count > 0)
                        return files.ToArray();
                }

                int windowCount = windows.Count;

                // Pass 0 accepts only the window whose HWND equals the foreground handle. Pass 1
                // accepts the first window of any kind with a selection, so a background Explorer
                // window can still supply paths.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int i = 0; i < windowCount; i++)
                    {
                        try
                        {
                            dynamic window = windows.Item(i);

                            if (window == null)
                                continue;

                            long windowHwnd = (long)window.HWND;

                            if (pass == 0 && windowHwnd != foregroundHwnd.ToInt64())
                                continue;

                            ExtractSelectedFromBrowser(window, files);

                            if (files.Count > 0)
                                return files.ToArray();
                        }
                        catch
                        {
                            // A window that closes mid-loop or has no usable Document throws here
                            // and is skipped.
                            continue;
                        }
                    }

                    // The desktop is tried between the two passes, unless it was already tried
                    // because it was in the foreground.
                    if (pass == 0 && !isDesktop)
                    {
                        ExtractFromDesktop(windows, files);

                        if (files.Count > 0)
                            return files.ToArray();
                    }
                }
            }
            catch
            {
                // Windows Explorer evtl. nicht verfügbar
            }

            return files.ToArray();
        }

        private static void ExtractFromDesktop(dynamic windows, List<string> files)
        {
            int hwnd = default;
            try
            {
                object location = new object();
                object rootLocation = new object();
                // The two empty objects only fill the by-ref location arguments that FindWindowSW
                // requires.
                dynamic desktop = windows.FindWindowSW(
                    ref location,
                    ref rootLocation,
                    SWC_DESKTOP,
                    out hwnd,
                    SWFO_NEEDDISPATCH);

                if (desktop != null)
                {
                    ExtractSelectedFromBrowser(desktop, files);
                }
            }
            catch
            {
                // Desktop nicht verfügbar -> ignorieren
            }
        }

        private static void ExtractSelectedFromBrowser(dynamic browser, List<string> files)
        {
            var doc = browser.Document;
            if (doc == null)
                return;

            var selItems = doc.SelectedItems();
            if (selItems == null)
                return;

            if (selItems.Count <= 0)
                return;

            for (int j = 0; j < selItems.Count; j++)
            {
                var item = selItems.Item(j);
                if (item != null)
                {
                    var path = (string)item.Path;
                    // Only paths that exist on disk as a file or folder are kept, so items whose
                    // Path is not a file-system path are dropped.
                    if (!string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path)))
                    {
                        files.Add(path);
                    }
                }
            }
        }
    }
}
