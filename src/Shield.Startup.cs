/*
 * Creates or removes a startup shortcut that runs the executable with "--login". Test runs keep it
 * under the settings root instead of the real Startup folder. The shortcut is built through the
 * WScript.Shell COM object, and both COM objects are released after saving.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.CSharp;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using System.Windows.Threading;

partial class Shield {
    string StartupPath { get { return Path.Combine(
            test ? Settings.Root : Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            "Jalmevio Shield.lnk"); } }
    void StartupLink(bool enabled)
    {
        // File.Delete does nothing when the shortcut does not exist, so disabling twice is
        // harmless.
        if (!enabled)
        {
            File.Delete(StartupPath);
            return;
        }
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(StartupPath);
        link.TargetPath = Exe;
        link.Arguments = "--login";
        link.WorkingDirectory = Path.GetDirectoryName(Exe);
        link.Save();
        // Releases both COM objects at once instead of waiting for finalization.
        Marshal.FinalReleaseComObject(link);
        Marshal.FinalReleaseComObject(shell);
    }
}
