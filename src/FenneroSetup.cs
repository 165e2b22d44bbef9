/*
 * Installs the running program into a per-user folder under local application data, adds desktop
 * and Start menu shortcuts and an uninstall entry in the current user's registry hive, then opens
 * the site in a browser app window and keeps a tray icon running. Main chooses the path from the
 * first argument: /check writes a diagnostic file, /uninstall and /purge run Uninstall, and
 * anything else installs first. A named mutex lets only the first instance run the tray loop;
 * later instances just open the window and exit. The path properties are recomputed on every read
 * and shared by the install, autostart and removal code, so removal deletes exactly what install
 * wrote.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// valdabex — настольный клиент. Версия 2.0.1.
// Ставит себя в профиль пользователя, добавляет ярлык и запись об удалении,
// позволяет удалить себя и свои данные. Окно — это Chrome/Edge (--app).
internal static class FenneroSetup
{
    /// <summary>
    /// AppName is the install folder name, the Start menu subfolder name, the Run value name and
    /// the message caption, so changing it means Uninstall and IsAutostart no longer find what
    /// Install or SetAutostart wrote under the old name.
    /// </summary>
    private const string AppName = "valdabex";
    private const string Version = "2.0.1";
    private const string SiteUrl = "https://valdabex.example";
    private const string ShortcutName = "valdabex.lnk";
    /// <summary>
    /// Autostart state lives only in whether a value named AppName exists under this key;
    /// IsAutostart reads it and SetAutostart writes or deletes it.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // Ошибки и сообщения показываются системным окном (MessageBoxW из user32).

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// IntPtr.Zero gives the box no owner window, and MessageBoxW blocks until the user closes it;
    /// the error flag only switches the style value between the error and information forms.
    /// </summary>
    private static void Say(string text, bool error)
    {
        MessageBoxW(IntPtr.Zero, text, AppName, (uint)(error ? 0x10 : 0x40));
    }

    // -----------------------------------------------------------------------
    // Пути (все от своего процесса, локально)
    // -----------------------------------------------------------------------
    private static string SelfExe
    {
        // After a normal install this equals TargetExe when started from a shortcut, the Run entry
        // or the UninstallString, which is what Install compares against.
        get { return Process.GetCurrentProcess().MainModule.FileName; }
    }

    private static string LocalAppData
    {
        get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
    }

    private static string InstallDir
    {
        get { return Path.Combine(LocalAppData, AppName); }
    }

    private static string TargetExe
    {
        get { return Path.Combine(InstallDir, "valdabex.exe"); }
    }

    private static string ProfileDir
    {
        get { return Path.Combine(InstallDir, "profile"); }
    }

    private static string DesktopShortcut
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName); }
    }

    private static string StartMenuDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName); }
    }

    private static string StartMenuShortcut
    {
        get { return Path.Combine(StartMenuDir, ShortcutName); }
    }

    // -----------------------------------------------------------------------
    // Точка входа
    // -----------------------------------------------------------------------
    [STAThread]
    private static void Main(string[] args)
    {
        // Only the first argument counts; it is trimmed and lowercased, so " /Purge" selects
        // purge, and no arguments gives an empty mode that installs and opens the window.
        string mode = ((args.Length > 0) ? args[0] : "").Trim().ToLowerInvariant();
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Диагностика без запуска GUI (пишется во временный файл).
            if (mode == "/check")
            {
                // Returns before Install, so a check run changes nothing on disk except this temp
                // file, which is overwritten each time.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "fennero-check.txt"), Diag(), Encoding.UTF8);
                return;
            }

            // Удаление/полное удаление (то же, что пункт меню).
            if (mode == "/uninstall" || mode == "/purge")
            {
                // Uninstall only schedules the file deletion through a delayed cmd.exe and
                // returns, so this process exits right after and unlocks the exe that cmd.exe then
                // removes.
                Uninstall(mode == "/purge", true);
                return;
            }

            bool tray = mode == "/tray";
            bool noLaunch = mode == "/nolaunch";

            // Runs on every ordinary start, including second instances, so shortcuts and the
            // uninstall entry are rewritten each time; only a failing CreateDirectory escapes to
            // the catch below.
            Install();

            bool owns;
            // Local\ scopes the name to the user's session; owns is false when another process
            // there already holds it, and the owning instance keeps it until ExitThreadCore
            // releases it.
            Mutex mutex = new Mutex(true, @"Local\valdabex_APP_SINGLE", out owns);
            if (!owns)
            {
                if (!tray && !noLaunch)
                {
                    LaunchBrowser();
                }
                return;
            }

            if (!tray && !noLaunch)
            {
                LaunchBrowser();
            }

            // Application.Run blocks until ExitThread is called from the tray menu, then using
            // disposes the context.
            using (TrayApp app = new TrayApp(mutex))
            {
                Application.Run(app);
            }
        }
        catch (Exception ex)
        {
            // Catches anything that escapes the steps above, such as an install folder that cannot
            // be created or a browser start that throws.
            Say("Не удалось запустить valdabex." + "\n\n" + ex.Message, true);
        }
    }

    // -----------------------------------------------------------------------
    // Диагностика
    // -----------------------------------------------------------------------
    private static string Diag()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(AppName + " " + Version);
        sb.AppendLine("exe: " + SelfExe);
        sb.AppendLine("install dir: " + InstallDir);
        sb.AppendLine("profile dir: " + ProfileDir);
        // A null result from the search is printed as the fallback text instead of a path.
        sb.AppendLine("chrome: " + (FindChrome() ?? "нет"));
        sb.AppendLine("edge: " + (FindEdge() ?? "нет"));
        sb.AppendLine("autostart: " + (IsAutostart() ? "вкл" : "выкл"));
        sb.AppendLine("installed: " + File.Exists(TargetExe));
        sb.AppendLine("os: " + Environment.OSVersion.VersionString);
        sb.AppendLine("clr: " + Environment.Version);
        return sb.ToString();
    }

    // -----------------------------------------------------------------------
    // Установка в профиль пользователя
    // -----------------------------------------------------------------------
    private static void Install()
    {
        Directory.CreateDirectory(InstallDir);
        string self = SelfExe;
        // Full paths are compared case-insensitively; when already running from TargetExe the copy
        // is skipped, since a running exe cannot replace itself, while a copy started from, say, a
        // downloads folder is copied in.
        if (!String.Equals(Path.GetFullPath(self), Path.GetFullPath(TargetExe), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // If TargetExe is in use by a running instance, Delete throws and the swallowed
                // exception skips the copy, leaving the older file in place.
                if (File.Exists(TargetExe))
                {
                    File.Delete(TargetExe);
                }
                File.Copy(self, TargetExe, true);
            }
            catch (Exception)
            {
            }
        }
        try
        {
            // Each step has its own try so one failure, such as WScript.Shell not being available,
            // does not stop the following steps.
            MakeShortcut(DesktopShortcut);
        }
        catch (Exception)
        {
        }
        try
        {
            Directory.CreateDirectory(StartMenuDir);
            MakeShortcut(StartMenuShortcut);
        }
        catch (Exception)
        {
        }

        // Запись в «Программы и компоненты» → Удаление программ.
        try
        {
            // CreateSubKey opens the key if it exists, so every start overwrites these values with
            // the current paths.
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\valdabex"))
            {
                rk.SetValue("DisplayName", "valdabex — защищённый мессенджер");
                rk.SetValue("DisplayVersion", Version);
                rk.SetValue("Publisher", AppName);
                // The ",0" suffix selects the first icon inside the exe.
                rk.SetValue("DisplayIcon", TargetExe + ",0");
                rk.SetValue("InstallLocation", InstallDir);
                // The path is quoted so install folders with spaces work, and the entry passes
                // /uninstall rather than /purge, so removal from the system list keeps the
                // profile.
                rk.SetValue("UninstallString", "\"" + TargetExe + "\" /uninstall");
                rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
        catch (Exception)
        {
        }
        try
        {
            // version.txt is listed in the non-purge delete command in Uninstall so it goes with
            // the exe.
            File.WriteAllText(Path.Combine(InstallDir, "version.txt"), Version, Encoding.UTF8);
        }
        catch (Exception)
        {
        }
    }

    // -----------------------------------------------------------------------
    // Ярлык .lnk через COM-объект WScript.Shell (без зависимостей)
    // -----------------------------------------------------------------------
    private static void MakeShortcut(string path)
    {
        // Binds to the COM object by ProgID at run time; if it is not registered the method
        // returns without creating a shortcut.
        Type shell = Type.GetTypeFromProgID("WScript.Shell");
        if (shell == null)
        {
            return;
        }
        object wsh = Activator.CreateInstance(shell);
        object link = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] { path });
        if (link == null)
        {
            return;
        }
        Type lt = link.GetType();
        lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { TargetExe });
        lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { InstallDir });
        lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { TargetExe + ",0" });
        lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "valdabex — защищённый мессенджер" });
        // CreateShortcut only builds the object in memory; Save writes the .lnk, replacing an
        // existing file at that path.
        lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }

    // -----------------------------------------------------------------------
    // Автозапуск (ключ Run, /tray)
    // -----------------------------------------------------------------------
    private static bool IsAutostart()
    {
        try
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey, false))
            {
                // Only the presence of the value is checked, not whether its command still points
                // to TargetExe.
                return rk != null && rk.GetValue(AppName) != null;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void SetAutostart(bool on)
    {
        try
        {
            // Opens the Run key writable, or creates it if missing; DeleteValue with false does
            // not throw when the value is absent.
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on)
                {
                    // The Run command passes /tray, so Main skips opening the window at logon and
                    // only starts the tray icon.
                    rk.SetValue(AppName, "\"" + TargetExe + "\" /tray");
                }
                else
                {
                    rk.DeleteValue(AppName, false);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    // -----------------------------------------------------------------------
    // Открытие окна сайта в Chrome/Edge в режиме приложения. В своём профиле
    // приложения, чтобы не смешивать с обычным профилем браузера пользователя.
    // -----------------------------------------------------------------------
    private static string[] BrowserArgs()
    {
        // ProfileDir is quoted for paths with spaces, and because it sits inside InstallDir the
        // purge command's rmdir removes it too.
        return new string[] {
            "--app=" + SiteUrl + "/?app=1",
            "--user-data-dir=\"" + ProfileDir + "\"",
            "--window-size=1280,860",
            "--window-position=120,60",
            "--no-first-run",
            "--no-default-browser-check",
            "--disable-features=Translate,MediaRouter",
            "--autoplay-policy=no-user-gesture-required"
        };
    }

    /// <summary>
    /// Chrome is preferred over Edge; the profile folder is created first, and a failure there is
    /// ignored since the browser can create it itself.
    /// </summary>
    private static void LaunchBrowser()
    {
        try
        {
            Directory.CreateDirectory(ProfileDir);
        }
        catch (Exception)
        {
        }
        string chrome = FindChrome();
        string edge = FindEdge();
        string[] args = BrowserArgs();
        if (chrome != null)
        {
            StartBrowser(chrome, args);
            return;
        }
        if (edge != null)
        {
            StartBrowser(edge, args);
            return;
        }
        // Запасной вариант: браузер по умолчанию.
        try
        {
            // Reached only when neither browser is found; if starting the URL throws, the user is
            // asked to open the site by hand.
            Process.Start(SiteUrl);
        }
        catch (Exception)
        {
            Say("Откройте https://valdabex.example в браузере.", false);
        }
    }

    private static void StartBrowser(string exe, string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(exe);
        StringBuilder sb = new StringBuilder();
        // Arguments are joined with single spaces and no further escaping, so any quoting must
        // already be inside each entry, as for the profile path.
        for (int i = 0; i < args.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }
            sb.Append(args[i]);
        }
        info.Arguments = sb.ToString();
        // UseShellExecute false starts the found exe directly; exceptions from Process.Start are
        // not caught here and reach the caller.
        info.UseShellExecute = false;
        Process.Start(info);
    }

    private static string FindChrome()
    {
        // Candidates are tried in order and the first existing file wins, so a machine-wide
        // install is picked before a per-user one.
        string[] candidates = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(LocalAppData, @"Google\Chrome\Application\chrome.exe")
        };
        foreach (string c in candidates)
        {
            if (File.Exists(c))
            {
                return c;
            }
        }
        return null;
    }

    private static string FindEdge()
    {
        // The x86 Program Files location is tried first.
        string[] candidates = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe")
        };
        foreach (string c in candidates)
        {
            if (File.Exists(c))
            {
                return c;
            }
        }
        return null;
    }

    // -----------------------------------------------------------------------
    // Полное удаление: ярлык, автозапуск, uninstall-запись, профиль
    // -----------------------------------------------------------------------
    private static void Uninstall(bool purge, bool showMessage)
    {
        // Steps run in order, each in its own try so one failure does not block the rest:
        // autostart, shortcuts, empty Start menu folder, uninstall entry, profile on purge,
        // message, then delayed file removal.
        try
        {
            SetAutostart(false);
        }
        catch (Exception)
        {
        }
        try
        {
            if (File.Exists(DesktopShortcut))
            {
                File.Delete(DesktopShortcut);
            }
        }
        catch (Exception)
        {
        }
        try
        {
            if (File.Exists(StartMenuShortcut))
            {
                File.Delete(StartMenuShortcut);
            }
        }
        catch (Exception)
        {
        }
        try
        {
            // GetFiles counts only files, and the non-recursive Delete is used, so a folder still
            // holding anything is left; if it has subfolders the throw is swallowed.
            if (Directory.Exists(StartMenuDir) && Directory.GetFiles(StartMenuDir).Length == 0)
            {
                Directory.Delete(StartMenuDir);
            }
        }
        catch (Exception)
        {
        }
        try
        {
            // The false argument makes a missing key a no-op rather than an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\valdabex", false);
        }
        catch (Exception)
        {
        }
        if (purge)
        {
            try
            {
                if (Directory.Exists(ProfileDir))
                {
                    Directory.Delete(ProfileDir, true);
                }
            }
            catch (Exception)
            {
            }
        }
        // The message box blocks, so the delayed cmd.exe below is started only after the user
        // closes it.
        if (showMessage)
        {
            Say("valdabex удалён с компьютера." + "\n\n" +
                "Аккаунт и переписка остаются на сервере — при повторной установке вход сохранится.", false);
        }
        // Приложение не может удалить себя, пока оно запущено, — его файлы
        // (при /purge всю папку установки) удаляет скрытый cmd.exe после короткой паузы.
        try
        {
            // The running exe sits inside InstallDir and cannot be deleted while this process is
            // alive, so a detached hidden cmd.exe waits about two seconds (three pings one second
            // apart) and then removes the whole folder on purge, or only the program's files
            // otherwise, so the profile with the login stays.
            string args = "/c ping 127.0.0.1 -n 3 > nul & " + (purge ? "rmdir /s /q \"" + InstallDir + "\""
                : "del /f /q \"" + TargetExe + "\" \"" + Path.Combine(InstallDir, "version.txt") + "\"");
            // The started process is not waited on or kept; cmd.exe runs on after this process
            // exits.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }
        catch (Exception)
        {
        }
    }

    // -----------------------------------------------------------------------
    // Трей-приложение
    // -----------------------------------------------------------------------
    private sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// _icon is created and disposed by this context, _auto is kept so its click handler can
        /// refresh the check mark, and _mutex is the one Main acquired.
        /// </summary>
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _auto;
        private readonly Mutex _mutex;

        public TrayApp(Mutex mutex)
        {
            _mutex = mutex;

            Icon icon = null;
            try
            {
                // Uses the icon embedded in the running exe, falling back to the generic
                // application icon if extraction fails or returns nothing.
                icon = Icon.ExtractAssociatedIcon(SelfExe);
            }
            catch (Exception)
            {
            }
            if (icon == null)
            {
                icon = SystemIcons.Application;
            }

            ContextMenuStrip menu = new ContextMenuStrip();

            ToolStripMenuItem open = new ToolStripMenuItem("Открыть valdabex", null, delegate { LaunchBrowser(); });
            open.Font = new Font(open.Font, FontStyle.Bold);
            // After toggling, the state is read back from the registry, so if SetAutostart failed
            // silently the check mark still shows the real setting.
            _auto = new ToolStripMenuItem("Запускать с Windows", null, delegate
            {
                SetAutostart(!IsAutostart());
                _auto.Checked = IsAutostart();
            });
            _auto.Checked = IsAutostart();
            // The version item does not show extra information; clicking it opens the window like
            // the first item.
            ToolStripMenuItem version = new ToolStripMenuItem("Версия: " + Version, null, delegate { LaunchBrowser(); });
            ToolStripMenuItem uninstall = new ToolStripMenuItem("Удалить valdabex", null, delegate
            {
                // Uninstall starts the delayed removal of the files, and ExitThread then ends the loop
                // so the exe is unlocked before cmd.exe deletes it.
                Uninstall(false, true);
                ExitThread();
            });
            // ExitThread leads to ExitThreadCore below, which removes the icon, releases the mutex
            // and ends Application.Run in Main.
            ToolStripMenuItem exit = new ToolStripMenuItem("Выход", null, delegate { ExitThread(); });

            menu.Items.Add(open);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_auto);
            menu.Items.Add(version);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(uninstall);
            menu.Items.Add(exit);

            _icon = new NotifyIcon();
            _icon.Icon = icon;
            _icon.Text = "valdabex — защищённый мессенджер";
            _icon.ContextMenuStrip = menu;
            _icon.Visible = true;
            _icon.DoubleClick += delegate { LaunchBrowser(); };
        }

        protected override void ExitThreadCore()
        {
            try
            {
                // The icon is hidden before disposal so its entry leaves the notification area
                // when the program ends.
                _icon.Visible = false;
                _icon.Dispose();
            }
            catch (Exception)
            {
            }
            try
            {
                if (_mutex != null)
                {
                    // Main acquired the mutex on this same UI thread, which ReleaseMutex requires;
                    // releasing it lets the next start become the owning instance.
                    _mutex.ReleaseMutex();
                }
            }
            catch (Exception)
            {
            }
            // The base call ends the message loop, letting Application.Run in Main return.
            base.ExitThreadCore();
        }
    }
}
