/*
 * Installs, runs and uninstalls the desktop editor for the current Windows user, using per-user
 * folders and HKEY_CURRENT_USER keys. Main chooses a mode from the arguments: a language switch,
 * --remove, --finish-removal, or a normal start. A normal start first offers installation when the
 * running executable isn't the installed launcher. It then allows one editor per user name through
 * a named mutex. Removal takes two processes: the installed copy starts a temporary copy of
 * itself, which waits for it to exit before deleting the installed files and keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;

internal static class WindowsSetup
{
    /// <summary>
    /// Written as DisplayVersion in the uninstall entry.
    /// </summary>
    private const string Version = "0.5.0";
    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "EtiketAtolyesi");
    private static readonly string Launcher = Path.Combine(
        InstallDir, "EtiketAtolyesi.exe");
    private static readonly string Editor = Path.Combine(
        InstallDir, "Etiket-Atolyesi.html");
    private static readonly string Programs = Environment.GetFolderPath(
        Environment.SpecialFolder.Programs);
    /// <summary>
    /// Per-user uninstall entry; Install fills it and FinishRemoval deletes the whole key.
    /// </summary>
    private const string RegistryPath =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EtiketAtolyesi";

    /// <summary>
    /// Used only in FinishRemoval, to schedule the helper's own running executable for deletion at
    /// the next restart.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existingFile, string newFile, int flags);

    private static string Product { get { return IxbebexLanguage.Product; } }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Only a lone --en or --tr sets the language; the shortcuts made by CreateShortcut
            // pass exactly one of these.
            if (args.Length == 1 && (args[0] == "--en" || args[0] == "--tr"))
            {
                IxbebexLanguage.Use(args[0] == "--en");
            }
            var current = Assembly.GetExecutingAssembly().Location;
            // --remove comes from the UninstallString written by Install; it only spawns the
            // helper and returns, so this process can exit and release the launcher file.
            if (args.Length == 1 && args[0] == "--remove")
            {
                if (Confirm("Ixbebex Dizayn kaldırılsın mı? Kaydettiğiniz tasarım dosyaları kendi konumlarında kalır."))
                {
                    StartRemoval(current);
                }
                return 0;
            }
            if (args.Length == 2 && args[0] == "--finish-removal")
            {
                // Int32.Parse throws on a malformed id; the exception reaches the catch below and
                // is shown as an error with exit code 1.
                FinishRemoval(Int32.Parse(args[1]));
                return 0;
            }
            // A copy run from any other path offers installation first; after Install it still
            // runs the editor from its current path, not from the launcher copy.
            if (!String.Equals(current, Launcher, StringComparison.OrdinalIgnoreCase))
            {
                if (!Confirm("Ixbebex Dizayn bu Windows kullanıcısı için kurulsun mu?"))
                {
                    return 0;
                }
                Install(current);
            }
            bool created;
            // The Local\ prefix keeps the mutex in the session namespace and the user name
            // separates accounts; created is false when another instance already owns it, and
            // leaving the using block releases it.
            using (var single = new Mutex(true, "Local\\IxbebexDesign-" + Environment.UserName, out created))
            {
                if (!created)
                {
                    MessageBox.Show(IxbebexLanguage.Text("Ixbebex zaten açık. Dosyanızı açık penceredeki Aç düğmesiyle yükleyin."), Product);
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Only the exact pair --design <path>, as written by the .lblk open command in
                // Install, passes a file to the editor; otherwise it opens with null.
                Application.Run(new DesktopEditor(
                    args.Length == 2 && args[0] == "--design" ? args[1] : null));
            }
            return 0;
        }
        catch (Exception error)
        {
            // A failure in any mode ends here as a message box and exit code 1.
            MessageBox.Show(error.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static bool Confirm(string question)
    {
        // The question passes through IxbebexLanguage.Text before display; only a Yes answer
        // returns true.
        return MessageBox.Show(IxbebexLanguage.Text(question), Product,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    private static void Install(string current)
    {
        Directory.CreateDirectory(InstallDir);
        // Overwrites an existing launcher, so running another copy replaces the installed one.
        File.Copy(current, Launcher, true);
        // File.Delete and DeleteSubKeyTree with false don't throw when the target is missing, so
        // repeating an install doesn't fail on these steps; FinishRemoval clears the same keys.
        File.Delete(Path.Combine(Programs, "Etiket Atölyesi.lnk"));
        CreateShortcut("Ixbebex Dizayn");
        CreateShortcut("Ixbebex Design");
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.eazpl", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\EtiketAtolyesi.ZebraJob", false);
        // .lblk files map to the Ixbebex.Design ProgID, whose open command runs the launcher with
        // --design and the quoted path, the pair Main checks for.
        using (var association = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.lblk"))
        {
            association.SetValue("", "Ixbebex.Design");
        }
        using (var command = Registry.CurrentUser.CreateSubKey(
            @"Software\Classes\Ixbebex.Design\shell\open\command"))
        {
            command.SetValue("", "\"" + Launcher + "\" --design \"%1\"");
        }
        using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
        {
            key.SetValue("DisplayName", Product);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("DisplayIcon", Launcher);
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("UninstallString", "\"" + Launcher + "\" --remove");
            // NoModify and NoRepair hide the modify and repair options in the Windows apps list,
            // leaving only uninstall.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    private static void CreateShortcut(string name)
    {
        // WScript.Shell is created late-bound through COM and used via dynamic; both COM objects
        // are fully released in finally blocks even when Save throws.
        var type = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(type);
        try
        {
            dynamic shortcut = shell.CreateShortcut(Path.Combine(Programs, name + ".lnk"));
            try
            {
                shortcut.TargetPath = Launcher;
                shortcut.WorkingDirectory = InstallDir;
                shortcut.Description = name;
                // The shortcut named Ixbebex Design starts with --en and the other with --tr,
                // which Main turns into IxbebexLanguage.Use(true or false).
                shortcut.Arguments = name == "Ixbebex Design" ? "--en" : "--tr";
                shortcut.Save();
            }
            finally { Marshal.FinalReleaseComObject(shortcut); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    private static void StartRemoval(string current)
    {
        // A GUID file name in the temp folder gives each removal its own helper, so File.Copy
        // without overwrite doesn't collide.
        var helper = Path.Combine(Path.GetTempPath(),
            "EtiketAtolyesi-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(current, helper);
        try
        {
            // The helper gets this process id so it can wait for this process to exit before
            // deleting the launcher; if starting fails, the copy is deleted and the error rethrown
            // to Main.
            Process.Start(new ProcessStartInfo(helper,
                "--finish-removal " + Process.GetCurrentProcess().Id)
            { UseShellExecute = false });
        }
        catch
        {
            File.Delete(helper);
            throw;
        }
    }

    private static void FinishRemoval(int previousProcessId)
    {
        Process previous;
        // GetProcessById throws ArgumentException when no such process runs, meaning the caller
        // already exited and removal goes ahead at once.
        try { previous = Process.GetProcessById(previousProcessId); }
        catch (ArgumentException) { previous = null; }
        if (previous != null)
        {
            using (previous)
            {
                // Waits at most 10 seconds; on timeout nothing has been deleted yet.
                if (!previous.WaitForExit(10000))
                {
                    throw new IOException("Kaldırma işlemi zaman aşımına uğradı.");
                }
            }
        }
        File.Delete(Launcher);
        File.Delete(Editor);
        File.Delete(Path.Combine(Programs, "Ixbebex Dizayn.lnk"));
        File.Delete(Path.Combine(Programs, "Ixbebex Design.lnk"));
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.eazpl", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\EtiketAtolyesi.ZebraJob", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.lblk", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Ixbebex.Design", false);
        // The folder is deleted only when empty, so any other files placed there stay.
        if (Directory.Exists(InstallDir) && Directory.GetFileSystemEntries(InstallDir).Length == 0)
        {
            Directory.Delete(InstallDir);
        }
        // Flag 4 is MOVEFILE_DELAY_UNTIL_REBOOT; with a null destination, the helper's temp copy
        // is deleted at the next restart.
        MoveFileEx(Assembly.GetExecutingAssembly().Location, null, 0x00000004);
        MessageBox.Show(IxbebexLanguage.Text("Ixbebex Dizayn kaldırıldı."), Product);
    }
}
