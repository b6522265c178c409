/*
 * Integration tests for the updater. Most of them start Update_EXE under mono as a separate
 * process, with working directory cc/Update. Before each run the tests build a temporary folder
 * holding the ControlCenter XML files, lock files and installation folders, and may start an
 * HttpListener that serves package zips at the exe's UpdateUrl. Assertions then inspect the
 * installations, backups, lock files, the log and the mails in the Mail pickup folder. The last
 * test calls X3000Update.Start in-process instead. xUnit creates a new instance for each test, so
 * each test gets its own folder, and Dispose deletes it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using X3000_Update;
using Xunit;

public class UpdateTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Exe = Path.Combine(Bin, "Update_EXE.exe");
    /// <summary>
    /// Reading the exe's own config makes the listener use the same prefix the exe downloads from.
    /// HttpListener requires this prefix to end with "/".
    /// </summary>
    static readonly string UpdateUrl = ConfigurationManager.OpenExeConfiguration(Exe).AppSettings.Settings["UpdateUrl"].Value;
    readonly string cc = Path.Combine(Path.GetTempPath(), "cc" + Guid.NewGuid().ToString("N"));
    readonly string update;
    /// <summary>
    /// Keys are request paths without the leading slash, such as "5.1.0.zip". Lookups happen per
    /// request, so entries may be added after Serve.
    /// </summary>
    readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
    HttpListener server;

    public UpdateTests()
    {
        update = Directory.CreateDirectory(Path.Combine(cc, "Update")).FullName;
    }

    public void Dispose()
    {
        // The listener is closed before the folder it served from is deleted.
        server?.Close();
        Directory.Delete(cc, true);
    }

    void Serve()
    {
        server = new HttpListener();
        server.Prefixes.Add(UpdateUrl);
        server.Start();
        // Answers one request at a time on a pool thread while the listener is listening.
        Task.Run(() =>
        {
            while (server.IsListening)
            {
                HttpListenerContext context = server.GetContext();
                // "/5.1.0.zip" becomes "5.1.0.zip". The keys only match when the UpdateUrl prefix
                // has no path of its own.
                served.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out byte[] body);
                // An unknown path gets 404 with an empty body, which makes the exe's download
                // fail.
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Each package holds version.txt with the given version, lizenznummer.txt with LIZ-4711, and
    /// bin/neu.dll. The ZipArchive must be disposed before ToArray, because disposing writes the
    /// zip's central directory; ToArray still works on the closed MemoryStream.
    /// </summary>
    static byte[] Package(string version)
    {
        MemoryStream stream = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var file in new[] { ("version.txt", version), ("lizenznummer.txt", "LIZ-4711"), ("bin/neu.dll", "neu") })
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(file.Item1).Open()))
                    writer.Write(file.Item2);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Kasse("A", "5.0.0", "2") creates cc/A with version.txt and, unless db is false, X3000.db
    /// with TageswechselIsActive=0. It also writes cc/ControlCenterSettings2A.xml pointing at that
    /// folder, and returns the folder's full path.
    /// </summary>
    string Kasse(string name, string version, string wsnr = "", bool db = true)
    {
        string dir = Directory.CreateDirectory(Path.Combine(cc, name)).FullName;
        File.WriteAllText(Path.Combine(dir, "version.txt"), version);
        if (db)
            File.WriteAllText(Path.Combine(dir, "X3000.db"), "TageswechselIsActive=0\n");
        File.WriteAllText(Path.Combine(cc, "ControlCenterSettings" + wsnr + name + ".xml"),
            "<S><SyncWithPELRIVEXPortal>false</SyncWithPELRIVEXPortal><IsMainDirectory>true</IsMainDirectory><WKCSetup>false</WKCSetup>" +
            "<KundenNr>1</KundenNr><ZeilenNr>1</ZeilenNr><Lizenzname>" + name + "</Lizenzname><Kassenverzeichnis>" + dir + "</Kassenverzeichnis></S>");
        return dir;
    }

    /// <summary>
    /// Writes the configuration for suffix wsnr and an empty lock file. The tests check whether the
    /// exe removes that lock or leaves it.
    /// </summary>
    void Config(string wsnr = "")
    {
        File.WriteAllText(Path.Combine(cc, "ControlCenterConfiguration" + wsnr + ".xml"), "<C><HaendlerEmail>h@example.com</HaendlerEmail></C>");
        File.WriteAllText(Lock(wsnr), "");
    }

    string Lock(string wsnr = "") => Path.Combine(cc, "PRSTARTCONTROLCENTERSERVER" + wsnr + ".lock");

    string Log => File.ReadAllText(Path.Combine(update, "X3000Update.log"));

    /// <summary>
    /// Returns an empty array when no mail has been written.
    /// </summary>
    string[] Mails => Directory.Exists(Path.Combine(update, "Mail")) ? Directory.GetFiles(Path.Combine(update, "Mail")).Select(File.ReadAllText).ToArray() : new string[0];

    void Run(params string[] args)
    {
        // The arguments are joined with spaces and not quoted, so no single argument may contain a
        // space.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = update };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs")) + ":" + info.EnvironmentVariables["PATH"];
        using (Process process = Process.Start(info))
            Assert.True(process.WaitForExit(120000));
    }

    [Fact]
    public void UpdatesTheOutdatedInstallationAndActivatesItsLicence()
    {
        Config("2");
        string alt = Kasse("A", "5.0.0", "2"), aktuell = Kasse("B", "5.1.0", "2");
        served["5.1.0.zip"] = Package("5.1.0");
        Serve();
        // The arguments are the target version, "false" for no restart (compare
        // RestartsThePcWhenAsked), and the suffix "2" that selects the ...2 settings files.
        Run("5.1.0", "false", "2");
        Assert.Equal("5.1.0", File.ReadAllText(Path.Combine(alt, "version.txt")));
        Assert.True(File.Exists(Path.Combine(alt, "bin", "neu.dll")));
        Assert.True(File.Exists(Path.Combine(cc, "Backup_A_5.0.0.zip")));
        Assert.Contains("Lizenznummer=LIZ-4711", File.ReadAllText(Path.Combine(alt, "X3000.db")));
        Assert.False(File.Exists(Path.Combine(alt, "lizenznummer.txt")));
        // B is already at 5.1.0, so nothing is extracted there.
        Assert.False(Directory.Exists(Path.Combine(aktuell, "bin")));
        Assert.False(File.Exists(Lock("2")));
    }

    [Fact]
    public void InstallsNothingWhenEveryInstallationIsCurrent()
    {
        Config();
        string kasse = Kasse("A", "5.1.0");
        Serve();
        Run("5.1.0");
        Assert.False(Directory.Exists(Path.Combine(kasse, "bin")));
        Assert.False(File.Exists(Path.Combine(cc, "Backup_A_5.1.0.zip")));
        Assert.False(File.Exists(Lock()));
    }

    [Fact]
    public void RestartsThePcWhenAsked()
    {
        Config();
        Kasse("A", "5.1.0");
        Serve();
        Run("5.1.0", "true");
        Assert.Equal("/r /t 0 /f", File.ReadAllText(Path.Combine(update, "shutdown.log")).Trim());
        Assert.True(File.Exists(Lock()));
    }

    [Fact]
    public void AbortsAndTouchesNothing()
    {
        // Each run adds one missing precondition. The first run has no listener, the second passes
        // four arguments, the third has no configuration file, and the fourth has settings for A
        // deleted. Each run's log is checked for the matching message, and A must stay unchanged
        // throughout.
        string kasse = Kasse("A", "5.0.0");
        served["5.1.0.zip"] = Package("5.1.0");
        Run("5.1.0");
        Assert.Contains("Keine Internetverbindung", Log);
        Serve();
        Run("5.1.0", "false", "2", "x");
        Assert.Contains("Parameterliste falsch", Log);
        Run("5.1.0");
        Assert.Contains("ControlCenterConfiguration.xml konnte nicht eingelesen werden", Log);
        Config();
        File.Delete(Path.Combine(cc, "ControlCenterSettingsA.xml"));
        Run("5.1.0");
        Assert.EndsWith("Update wurde abgebrochen", Log.Trim());
        Assert.Equal("5.0.0", File.ReadAllText(Path.Combine(kasse, "version.txt")));
        Assert.True(File.Exists(Lock()));
        Assert.False(File.Exists(Path.Combine(cc, "Backup_A_5.0.0.zip")));
    }

    [Fact]
    public void MailsFailures()
    {
        Config();
        // db: false leaves out X3000.db, so the exe fails to open A's database.
        string ohneDb = Kasse("A", "5.0.0", db: false);
        Serve();
        served["5.1.0.zip"] = Package("5.1.0");
        Run("5.1.0");
        Assert.Contains("Fehler beim Öffnen der Datenbank", Log);
        Assert.Contains("X3000Update.log", Assert.Single(Mails));
        Assert.Equal("5.0.0", File.ReadAllText(Path.Combine(ohneDb, "version.txt")));

        // Second pass: A's database now exists but is empty, B is added, and with served cleared
        // the download gets a 404. Two mails must then name X3000_Update.log.
        File.WriteAllText(Path.Combine(ohneDb, "X3000.db"), "");
        Kasse("B", "5.0.0");
        Directory.Delete(Path.Combine(update, "Mail"), true);
        served.Clear();
        Run("5.1.0");
        Assert.Equal(2, Mails.Count(m => m.Contains("X3000_Update.log")));
        Assert.True(File.Exists(Lock()));
    }

    [Fact]
    public async Task StartRaisesEventsAndLogsDebugOnlyWhenAsked()
    {
        string zip = Path.Combine(cc, "paket.zip"), cwd = Directory.GetCurrentDirectory();
        File.WriteAllBytes(zip, Package("5.1.0"));
        // Start writes its log to the current directory, which is shared by the whole process, so
        // it is switched for this test and restored in finally.
        Directory.SetCurrentDirectory(update);
        try
        {
            // false runs first, so if the log file is appended to, "[DEBUG]" can only appear after
            // the debug pass.
            foreach (bool debug in new[] { false, true })
            {
                X3000Update x3000Update = new X3000Update();
                List<int> progress = new List<int>();
                List<UpdateStatusLine> lines = new List<UpdateStatusLine>();
                x3000Update.ProgressBarChanged += (s, e) => progress.Add(e.NewValue);
                x3000Update.UpdateMessageChanged += (s, e) => lines.Add(e.StatusLine);
                X3000UpdateSettings settings = new X3000UpdateSettings { NewVersionLong = "5.1.0", UpdateZipFileName = zip, IsLogLevelDebug = debug };
                // The bool is formatted into the name, giving the folders KFalse and KTrue.
                settings.KassaProperties.Add(new X3000Properties { Kassenverzeichnis = Kasse("K" + debug, "5.0.0"), CurrentVersionLong = "5.0.0" });
                Assert.Equal(X3000UpdateResult.UpdateSuccessful, await x3000Update.Start(settings));
                Assert.Equal(100, progress.Last());
                Assert.Contains(UpdateStatusLine.Line2, lines);
                Assert.Equal(debug, File.ReadAllText(Directory.GetFiles(".", "*X3000_Update.log").Single()).Contains("[DEBUG]"));
            }
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }
    }
}
