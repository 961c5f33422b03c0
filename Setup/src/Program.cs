/*
 * Installs the program from an archive embedded in this executable. After a language dialog and a
 * yes/no confirmation, Main closes running copies and writes the embedded payload.zip to a temp
 * file. It then extracts the archive into Program Files, creates three shortcuts, registers an
 * uninstaller and saves the chosen language. The language code from AskLanguage goes to Text for
 * every message the user sees, and SaveLanguage stores it at the end. An exception in any install
 * step is shown in an error box and gives exit code 1, while cancelling at either prompt exits
 * with 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class SetupApp
{
    /// <summary>
    /// Win32 MessageBox is called directly with no owner window, and its return value is the ID of
    /// the button pressed.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint owner, string text, string caption, uint type);

    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var language = AskLanguage();
        if (language is null) return 0;
        try
        {
            // 0x24 combines MB_YESNO (4) and MB_ICONQUESTION (0x20). Any reply other than IDYES
            // (6), including closing the box, ends setup without changing anything.
            if (MessageBox(0, Text(language, "Install G-Score for PC?\n\nThe program will be copied to Program Files and a desktop shortcut will be created.", "安装 G-Score for PC？\n\n程序会复制到 Program Files，并在桌面创建快捷方式。", "Установить G-Score for PC?\n\nПрограмма будет скопирована в Program Files, а на рабочем столе появится ярлык."), "G-Score for PC", 0x24u) != 6) return 0;
            // Running copies are closed, and waited for, so extraction can overwrite their files.
            // Kill(true) also ends child processes. A process that has already exited or cannot be
            // killed is skipped.
            foreach (var process in Process.GetProcessesByName("G-Score for PC")) try { process.Kill(true); process.WaitForExit(); } catch { }
            var dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "G-Score for PC");
            Directory.CreateDirectory(dest);
            // Extraction needs a file path, so the embedded resource is first copied to a fixed
            // name in the temp folder, and File.Create overwrites any file left there.
            var temp = Path.Combine(Path.GetTempPath(), "gscore-payload.zip");
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip") ?? throw new InvalidOperationException(Text(language, "The installer does not contain the program files.", "安装程序中没有程序文件。", "В установщике нет файлов программы.")))
            using (var output = File.Create(temp)) input.CopyTo(output);
            // Passing true lets archive entries overwrite files from a previous install, and the
            // temp copy is deleted only after extraction succeeds.
            ZipFile.ExtractToDirectory(temp, dest, true); File.Delete(temp);
            var exe = Path.Combine(dest, "G-Score for PC.exe");
            // The executable must sit at the root of the payload, or the install is reported as
            // failed while the extracted files stay in place.
            if (!File.Exists(exe)) throw new FileNotFoundException(Text(language, "G-Score for PC.exe was not found after unpacking.", "解压后找不到 G-Score for PC.exe。", "После распаковки не найден G-Score for PC.exe."));
            // The same shortcut goes to the user's desktop, the all-users desktop and the
            // all-users Start menu programs folder, and the uninstall script removes all three.
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "G-Score for PC.lnk"), exe, dest);
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "G-Score for PC.lnk"), exe, dest);
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "G-Score for PC.lnk"), exe, dest);
            WriteUninstaller(dest, exe);
            // The language is saved last, so it is recorded only after every earlier step has
            // succeeded.
            SaveLanguage(language);
            MessageBox(0, Text(language, "G-Score for PC has been installed.", "G-Score for PC 已安装。", "G-Score for PC установлен."), "G-Score for PC", 0x40u);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox(0, ex.Message, "G-Score for PC", 0x10u);
            return 1;
        }
    }

    /// <summary>
    /// Shows a modal picker and returns the chosen language code, or null when the dialog is
    /// cancelled or closed.
    /// </summary>
    private static string? AskLanguage()
    {
        using var form = new Form { Text = "G-Score for PC", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false, ClientSize = new(440, 188), Font = new("Segoe UI", 10) };
        var label = new Label { AutoSize = false, Left = 24, Top = 20, Width = 392, Height = 44, Text = "Choose a language\n选择语言\nВыберите язык" };
        var combo = new ComboBox { Left = 24, Top = 74, Width = 392, DropDownStyle = ComboBoxStyle.DropDownList };
        var options = new (string Code, string Name)[] { ("en", "English"), ("zh", "中文"), ("ru", "Русский"), ("uk", "Українська"), ("de", "Deutsch"), ("sk", "Slovenčina") };
        // Only the Add repeats in the loop, and SelectedIndex is set once afterwards, so English
        // is preselected. Names are added in the same order as options, so
        // options[combo.SelectedIndex] below always matches the shown name.
        foreach (var option in options) combo.Items.Add(option.Name); combo.SelectedIndex = 0;
        var install = new Button { Text = "Install  ·  安装  ·  Установить", Left = 24, Top = 128, Width = 250, Height = 34, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 286, Top = 128, Width = 130, Height = 34, DialogResult = DialogResult.Cancel };
        form.Controls.Add(label); form.Controls.Add(combo); form.Controls.Add(install); form.Controls.Add(cancel); form.AcceptButton = install; form.CancelButton = cancel;
        return form.ShowDialog() == DialogResult.OK ? options[combo.SelectedIndex].Code : null;
    }

    /// <summary>
    /// There are only three message sets: "uk" reuses the Russian text, while "de", "sk" and "en"
    /// all fall back to English. For example, Text("sk", a, b, c) returns a.
    /// </summary>
    private static string Text(string language, string en, string zh, string ru) => language switch { "zh" => zh, "ru" or "uk" => ru, _ => en };

    /// <summary>
    /// Stores the choice as the Language key in a per-user settings file and keeps any other keys
    /// already there.
    /// </summary>
    private static void SaveLanguage(string language)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "G-Score");
        Directory.CreateDirectory(dir); var path = Path.Combine(dir, "settings.json");
        JsonObject settings;
        // A missing file, unreadable JSON, or JSON whose root is not an object each start from an
        // empty object instead of failing the install.
        try { settings = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject(); }
        catch { settings = new JsonObject(); }
        settings["Language"] = language;
        File.WriteAllText(path, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void CreateShortcut(string linkPath, string target, string workingDirectory)
    {
        // The shortcut is built through the Windows Script Host COM object using late binding via
        // dynamic, and a missing ProgID aborts the install through Main's catch.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Could not create a shortcut.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(linkPath);
        shortcut.TargetPath = target; shortcut.WorkingDirectory = workingDirectory; shortcut.Description = "G-Score for PC";
        shortcut.Save();
    }

    /// <summary>
    /// Writes a PowerShell removal script to ProgramData and registers it under the machine-wide
    /// Uninstall key, so the system's app list can run it.
    /// </summary>
    private static void WriteUninstaller(string dest, string exe)
    {
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "G-Score");
        Directory.CreateDirectory(data); var script = Path.Combine(data, "uninstall.ps1");
        // SilentlyContinue lets every step run even if its target is already gone. The one-second
        // sleep gives stopped processes time to release files, and the script's own folder is
        // removed last.
        File.WriteAllLines(script, new[]
        {
            "$ErrorActionPreference = 'SilentlyContinue'",
            "Get-Process 'G-Score for PC' | Stop-Process -Force",
            "Start-Sleep -Seconds 1",
            "Remove-Item -LiteralPath (Join-Path $env:ProgramFiles 'G-Score for PC') -Recurse -Force",
            "Remove-Item -LiteralPath (Join-Path ([Environment]::GetFolderPath('Desktop')) 'G-Score for PC.lnk') -Force",
            "Remove-Item -LiteralPath (Join-Path $env:Public 'Desktop\\G-Score for PC.lnk') -Force",
            "Remove-Item -LiteralPath (Join-Path $env:ProgramData 'Microsoft\\Windows\\Start Menu\\Programs\\G-Score for PC.lnk') -Force",
            "Remove-Item 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\G-Score for PC' -Recurse -Force",
            "Remove-Item -LiteralPath (Join-Path $env:ProgramData 'G-Score') -Recurse -Force"
        });
        // Writing under HKLM needs administrator rights, and without them this throws and Main
        // reports the failure.
        using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\G-Score for PC")!;
        key.SetValue("DisplayName", "G-Score for PC"); key.SetValue("DisplayVersion", "2.0.0"); key.SetValue("Publisher", "G-Score");
        // UninstallString bypasses the execution policy so the script can run regardless of the
        // local setting.
        key.SetValue("InstallLocation", dest + "\\"); key.SetValue("DisplayIcon", exe); key.SetValue("UninstallString", $"powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"{script}\"");
        // Setting NoModify and NoRepair to 1 hides the modify and repair options and leaves only
        // uninstall.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }
}
