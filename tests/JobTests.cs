/*
 * Tests for valdabex, run both as separate processes and in the runner's own process. User gives
 * each out-of-process test a private HOME, starts the built program with that environment, and
 * collects the standard output of the program and of whatever it starts. Most checks then read
 * files and Mono's on-disk HKCU under that HOME. ProgramInProcess instead points XDG_DATA_HOME at
 * a fresh folder and reaches Main and the tray through reflection, so that mutex ownership and
 * menu clicks can be driven directly from the test thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// A user of this machine: a fresh HOME that is also the current folder, with its LocalAppData
// (~/.local/share under Mono), HKCU (~/.mono/registry) and temp folder, and the Chrome stand-in
// where a per-user Chrome lives. tests/run puts stubs/ on PATH and out/ on LD_LIBRARY_PATH.
internal sealed class User
{
    /// <summary>
    /// Climbs four folders up from the folder holding the test assembly, to the folder that
    /// contains out/ and stubs/.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public static readonly string Program = Path.Combine(Root, "out/valdabex.exe");

    /// <summary>
    /// A new GUID folder under the system temp path is created for each User, so no two tests share
    /// installs, registry or reports.
    /// </summary>
    public readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    private readonly StringBuilder _output = new StringBuilder();

    public User(bool chrome)
    {
        if (chrome)
        {
            PlaceChrome(Data);
        }
    }

    public string Data { get { return Path.Combine(Home, ".local/share"); } }
    public string InstallDir { get { return Path.Combine(Data, "valdabex"); } }
    public string TargetExe { get { return Path.Combine(InstallDir, "valdabex.exe"); } }
    /// <summary>
    /// Read under the same lock the output handler writes under, because OutputDataReceived fires
    /// on another thread.
    /// </summary>
    public string Output { get { lock (_output) { return _output.ToString(); } } }

    public static void PlaceChrome(string data)
    {
        string dir = Directory.CreateDirectory(Path.Combine(data, "Google/Chrome/Application")).FullName;
        File.Copy(Path.Combine(Root, "stubs/chrome.exe"), Path.Combine(dir, "chrome.exe"));
    }

    // Starts a program as this user; its output, and that of what it starts, gathers in Output.
    public Process Start(string exe, string args, string path = null)
    {
        ProcessStartInfo info = new ProcessStartInfo(exe, args);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.WorkingDirectory = Home;
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["TMPDIR"] = Home;
        // The runner's own environment is copied into the child, and ProgramInProcess sets
        // XDG_DATA_HOME in it; removing the variable makes LocalAppData fall back to
        // Home/.local/share, which is Data.
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        if (path != null)
        {
            // Replaces PATH wholesale, so only programs in the given folder can be found by name.
            info.EnvironmentVariables["PATH"] = path;
        }
        Process p = new Process();
        p.StartInfo = info;
        p.OutputDataReceived += (s, e) => { lock (_output) { _output.AppendLine(e.Data); } };
        p.Start();
        // Asynchronous reading can only begin after Start; until then nothing reaches Output.
        p.BeginOutputReadLine();
        return p;
    }

    // Runs a mode that ends by itself, and waits for it.
    public void Run(string exe, string args)
    {
        Process p = Start(exe, args);
        Assert.True(p.WaitForExit(60000), args + " did not end");
    }

    // The file in which Mono keeps an HKCU key: one values.xml per key, key names in lower case.
    public string RegFile(string key)
    {
        // For example "Software\Microsoft\Windows\CurrentVersion\Run" maps to
        // Home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml.
        return Path.Combine(Home, ".mono/registry/CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
    }

    /// <summary>
    /// Returns the text of the first value element whose name attribute matches; returns null when
    /// the key's file or the value is absent, and ignores the type attribute.
    /// </summary>
    public string Reg(string key, string name)
    {
        string file = RegFile(key);
        if (!File.Exists(file))
        {
            return null;
        }
        XElement value = XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
        return value == null ? null : value.Value;
    }

    public static void WaitUntil(Func<bool> done, string what)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // done is checked before any sleep, so a condition that already holds returns at once;
        // otherwise it is polled every 100 ms and the test fails after 60 seconds.
        while (!done())
        {
            Assert.True(watch.ElapsedMilliseconds < 60000, "timed out waiting until " + what);
            Thread.Sleep(100);
        }
    }
}

public class UserRunsTheProgram
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\valdabex";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // Starts valdabex normally, as the user does, and ends it once it has opened the window.
    private static User Installed()
    {
        User user = new User(true);
        Process p = user.Start(User.Program, "");
        // Waiting on the output, not on files, makes the caller's install checks happen after the
        // window command line has been written.
        User.WaitUntil(() => user.Output.Contains("chrome.exe --app="), "the window opens");
        Assert.False(p.HasExited, "a normal start stays in the tray");
        // Only the tray process is killed; what it installed stays on disk for the calling test.
        p.Kill();
        p.WaitForExit();
        return user;
    }

    [Fact]
    public void NormalStartInstallsItselfOpensChromeAppWindowAndStaysInTray()
    {
        User user = Installed();

        Assert.Equal(File.ReadAllBytes(User.Program), File.ReadAllBytes(user.TargetExe));
        // The BOM is trimmed because the version file may begin with U+FEFF.
        Assert.Equal("2.0.1", File.ReadAllText(Path.Combine(user.InstallDir, "version.txt")).Trim('\uFEFF'));
        Assert.Equal("\"" + user.TargetExe + "\" /uninstall", user.Reg(UninstallKey, "UninstallString"));
        Assert.Equal("2.0.1", user.Reg(UninstallKey, "DisplayVersion"));
        // The trailing space requires the --user-data-dir argument to end exactly at the profile
        // path.
        Assert.Contains("chrome.exe --app=https://valdabex.example/?app=1 --user-data-dir=" + Path.Combine(user.InstallDir, "profile") + " ", user.Output);

        user.Run(User.Program, "/check");
        // The report lands in Home because Start sets TMPDIR to Home.
        Assert.Contains("installed: True", File.ReadAllText(Path.Combine(user.Home, "fennero-check.txt")));
    }

    [Fact]
    public void TrayStartInstallsAndStaysInTrayWithoutWindow()
    {
        User user = new User(true);
        Process p = user.Start(User.Program, "/tray");
        User.WaitUntil(() => File.Exists(Path.Combine(user.InstallDir, "version.txt")), "installed");
        // Gives a window that must not open time to show up before the negative checks below.
        Thread.Sleep(3000);

        Assert.False(p.HasExited, "/tray stays in the tray");
        p.Kill();
        Assert.True(File.Exists(user.TargetExe));
        Assert.False(Directory.Exists(Path.Combine(user.InstallDir, "profile")));
        Assert.DoesNotContain("chrome.exe", user.Output);
    }

    [Fact]
    public void CheckWritesReportToTempFolderAndInstallsNothing()
    {
        User user = new User(true);
        user.Run(User.Program, "/check");

        string report = File.ReadAllText(Path.Combine(user.Home, "fennero-check.txt"));
        Assert.Contains("installed: False", report);
        // The expected text keeps backslashes after the data folder, exactly as the report writes
        // it.
        Assert.Contains("chrome: " + user.Data + @"/Google\Chrome\Application\chrome.exe", report);
        Assert.Contains("autostart: выкл", report);
        Assert.False(Directory.Exists(user.InstallDir));
        Assert.Null(user.Reg(UninstallKey, "UninstallString"));
    }

    [Fact]
    public void UninstallStringRemovesEntryAutostartAndProgramButKeepsProfile()
    {
        User user = Installed();
        string runValues = user.RegFile(RunKey);
        Directory.CreateDirectory(Path.GetDirectoryName(runValues));
        // Writes the Run value directly in Mono's values.xml format, so the uninstall finds an
        // autostart entry to remove.
        File.WriteAllText(runValues, "<values><value name=\"valdabex\" type=\"string\">\"" + user.TargetExe + "\" /tray</value></values>");
        string command = user.Reg(UninstallKey, "UninstallString");
        // The command begins with a quote, so searching from index 1 finds the closing one; for
        // "\"/h/valdabex.exe\" /uninstall" the program is /h/valdabex.exe and the arguments are
        // /uninstall.
        int quote = command.IndexOf('"', 1);

        user.Run(command.Substring(1, quote - 1), command.Substring(quote + 1).Trim());

        Assert.Contains("[valdabex] information: valdabex удалён с компьютера.", user.Output);
        Assert.Null(user.Reg(UninstallKey, "UninstallString"));
        Assert.Null(user.Reg(RunKey, "valdabex"));
        // The executable disappears only after the uninstalling process has ended, so its removal
        // is polled rather than checked once.
        User.WaitUntil(() => !File.Exists(user.TargetExe), "cmd.exe removes valdabex.exe");
        Assert.False(File.Exists(Path.Combine(user.InstallDir, "version.txt")));
        Assert.True(Directory.Exists(Path.Combine(user.InstallDir, "profile")));
    }

    [Fact]
    public void PurgeRemovesWholeInstallFolder()
    {
        User user = Installed();

        user.Run(user.TargetExe, "/purge");

        Assert.Null(user.Reg(UninstallKey, "UninstallString"));
        User.WaitUntil(() => !Directory.Exists(user.InstallDir), "cmd.exe removes the install folder");
    }

    [Fact]
    public void InstalledCopyStartedAgainDoesNotCopyItself()
    {
        User user = Installed();
        string version = Path.Combine(user.InstallDir, "version.txt");
        // Deleting version.txt lets its return show that the installed copy has finished
        // refreshing the install.
        File.Delete(version);
        DateTime copied = File.GetLastWriteTimeUtc(user.TargetExe);

        Process p = user.Start(user.TargetExe, "/nolaunch");
        User.WaitUntil(() => File.Exists(version), "the install is refreshed");
        p.Kill();

        Assert.True(File.Exists(user.TargetExe));
        // An unchanged write time shows the running copy did not overwrite itself.
        Assert.Equal(copied, File.GetLastWriteTimeUtc(user.TargetExe));
    }

    [Fact]
    public void WithoutChromeOrDefaultBrowserTellsTheAddress()
    {
        User user = new User(false);
        // No browser is placed and PATH holds only the stubs folder, so neither a per-user browser
        // nor another browser on PATH is found.
        Process p = user.Start(User.Program, "", Path.Combine(User.Root, "stubs"));
        User.WaitUntil(() => user.Output.Contains("[valdabex] information: Откройте https://valdabex.example в браузере."), "the information box");
        p.Kill();
    }

    [Fact]
    public void StartupFailureShowsErrorBoxWithReason()
    {
        User user = new User(false);
        Directory.CreateDirectory(user.Data);
        // A file sitting at the install folder's path stops the folder from being created, so
        // startup fails with a reason.
        File.WriteAllText(user.InstallDir, "");

        user.Run(User.Program, "");

        Assert.Contains("[valdabex] error: Не удалось запустить valdabex.", user.Output);
        Assert.Contains("'" + user.InstallDir + "' already exists", user.Output);
    }
}

// The program's own code in the runner, joined as Main joins it: the runner's HOME is the user's
// (tests/run makes it), and each test gets a LocalAppData of its own through XDG_DATA_HOME.
public class ProgramInProcess
{
    /// <summary>
    /// Passing true makes a missing type throw here, rather than yielding null.
    /// </summary>
    private static readonly Type Setup = Type.GetType("FenneroSetup, valdabex", true);
    private readonly string _data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public ProgramInProcess()
    {
        // Set process-wide, so the in-process program and the code reading RunValue resolve
        // LocalAppData to this test's own folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        User.PlaceChrome(_data);
    }

    private string Profile { get { return Path.Combine(_data, "valdabex/profile"); } }

    private static string RunValue()
    {
        // The in-process Registry API on Mono reads the same file-backed HKCU that User.Reg
        // parses; a missing key or value gives null.
        using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            return rk == null ? null : (string)rk.GetValue("valdabex");
        }
    }

    private static bool RunMain(params string[] args)
    {
        MethodInfo main = Setup.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // A background thread lets the runner still exit if Main never returns; Join reports
        // whether it ended within 60 seconds.
        Thread thread = new Thread(() => main.Invoke(null, new object[] { args }));
        thread.IsBackground = true;
        thread.Start();
        return thread.Join(60000);
    }

    private void OpensWindow(Action act)
    {
        // The profile must already exist, as Directory.Delete throws otherwise; its reappearance
        // is what counts as opening the window.
        Directory.Delete(Profile, true);
        act();
        Assert.True(Directory.Exists(Profile));
    }

    [Fact]
    public void SecondStartRefreshesInstallOpensWindowUnlessTrayAndEnds()
    {
        // Holding this named mutex makes each Main below behave as a second start, which must end
        // instead of staying in the tray.
        using (new Mutex(true, @"Local\valdabex_APP_SINGLE"))
        {
            Assert.True(RunMain("/tray"), "a second /tray start ends");
            Assert.True(File.Exists(Path.Combine(_data, "valdabex/version.txt")));
            Assert.False(Directory.Exists(Profile));

            Assert.True(RunMain(), "a second start ends");
            Assert.True(Directory.Exists(Profile));
        }
    }

    // The tray as Main makes it, holding the given mutex; its icon carries the menu.
    private static NotifyIcon Tray(Mutex mutex)
    {
        Type trayApp = Setup.GetNestedType("TrayApp", BindingFlags.NonPublic);
        // TrayApp is constructed with the mutex, as Main does; the private _icon field is then
        // read to reach the menu.
        object app = Activator.CreateInstance(trayApp, mutex);
        return (NotifyIcon)trayApp.GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
    }

    private static ToolStripMenuItem Item(NotifyIcon icon, string text)
    {
        // Single fails the test when no item, or more than one item, carries the text.
        return icon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
    }

    [Fact]
    public void TrayMenuItemsDoTheirJobs()
    {
        Mutex mutex = new Mutex(true);
        NotifyIcon icon = Tray(mutex);
        // Creates the profile so that the first OpensWindow has something to delete.
        Directory.CreateDirectory(Profile);

        OpensWindow(() => Item(icon, "Открыть valdabex").PerformClick());
        OpensWindow(() => Item(icon, "Версия: 2.0.1").PerformClick());
        // OnDoubleClick is protected, so reflection stands in for the user's double click on the
        // icon.
        OpensWindow(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icon, new object[] { EventArgs.Empty }));

        ToolStripMenuItem autostart = Item(icon, "Запускать с Windows");
        autostart.PerformClick();
        Assert.True(autostart.Checked);
        Assert.Equal("\"" + Path.Combine(_data, "valdabex/valdabex.exe") + "\" /tray", RunValue());
        autostart.PerformClick();
        Assert.False(autostart.Checked);
        Assert.Null(RunValue());

        Item(icon, "Выход").PerformClick();
        Assert.False(icon.Visible);
        // ReleaseMutex throws when the calling thread no longer owns the mutex, which shows the
        // exit item released it on this thread.
        Assert.Throws<ApplicationException>(() => mutex.ReleaseMutex());

        mutex = new Mutex(true);
        icon = Tray(mutex);
        // Autostart is switched on first, so the uninstall item has a Run value to remove.
        Item(icon, "Запускать с Windows").PerformClick();
        Item(icon, "Удалить valdabex").PerformClick();
        Assert.Null(RunValue());
        Assert.Throws<ApplicationException>(() => mutex.ReleaseMutex());
    }
}
