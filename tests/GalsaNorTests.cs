/*
 * Runs the GalsaNor batch the way it runs for real, as `dotnet GalsaNor.dll` in a throwaway
 * program folder served by its own local pyftpdlib server. It then checks which files reached the
 * server, stayed put or were deleted. ProgramFolder builds the folder tree, starts the server,
 * writes a csCache.xml pointing at it, seeds files with Write and runs the batch with Run. Dispose
 * stops the server and removes everything. Each test owns one ProgramFolder, so tests share no
 * state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

// GalsaNor run as the program is: `dotnet GalsaNor.dll` in a temp program folder, against its own FTP server.
sealed class ProgramFolder : IDisposable
{
    /// <summary>
    /// Dir is the batch's working directory and Ftp the server's root. Root also holds a
    /// Data/CloudServices folder one level above Dir.
    /// </summary>
    public readonly string Root, Dir, Ftp;
    /// <summary>
    /// This is the same machine name WMI.Load stores as hwid, so expected names such as
    /// hwid_20240506.zip match what the batch produces.
    /// </summary>
    public readonly string Hwid = Environment.MachineName;
    private readonly Process ftp;

    /// <summary>
    /// Each pair overrides one element of the template cache. The name must already exist under the
    /// root element, or Element returns null and the assignment throws.
    /// </summary>
    public ProgramFolder(params (string name, string value)[] cache)
    {
        Root = Directory.CreateTempSubdirectory("galsanor").FullName;
        Dir = Path.Combine(Root, "prog");
        Ftp = Path.Combine(Root, "ftp");
        foreach (string d in new[] { "prog/Temp", "prog/Data/CloudServices", "Data/CloudServices", "ftp/socrates", "ftp/sfm" })
            Directory.CreateDirectory(Path.Combine(Root, d));

        // Listening on port 0 lets the OS pick a free port, which is read back and released for
        // the FTP server to use.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The pyftpdlib flags bind to loopback on that port, grant write access (-w), set user and
        // password to galsa and serve the Ftp folder.
        ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -u galsa -P galsa -d {Ftp}") { RedirectStandardError = true });
        // Stderr is redirected and drained into an empty handler so the server's logging cannot
        // fill the pipe and stall it.
        ftp.ErrorDataReceived += (s, e) => { };
        ftp.BeginErrorReadLine();
        // This polls until the server accepts a connection, every 100 ms. The filter lets the 51st
        // failure escape, so startup waits about five seconds before the constructor throws.
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", port).Dispose(); break; }
            catch (SocketException) when (i < 50) { Task.Delay(100).Wait(); }
        }

        XDocument xml = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "csCache.xml"));
        // Both hosts point at the same local server. Uploads are then told apart by the socrates
        // and sfm folders they land in.
        xml.Root.Element("FTP_host").Value = xml.Root.Element("sfmFTP_host").Value = "ftp://127.0.0.1:" + port;
        foreach (var (name, value) in cache)
            xml.Root.Element(name).Value = value;
        // Saved into Dir because csCache loads the relative name csCache.xml from the process
        // working directory.
        xml.Save(Path.Combine(Dir, "csCache.xml"));
    }

    /// <summary>
    /// On Linux a backslash is not a separator, so P(@"C:\Telemetry") is a folder literally named
    /// that inside Dir. That is where WMI's relative @"C:\Telemetry" is created.
    /// </summary>
    public string P(string path) => Path.Combine(Dir, path);

    public string Write(string path, string text, double ageHours = 0)
    {
        string full = P(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, text);
        // ageHours backdates the write time; for example 8 * 24 makes the file eight days old for
        // age-based cleanup.
        File.SetLastWriteTime(full, DateTime.Now.AddHours(-ageHours));
        return full;
    }

    // Runs the batch until it ends, or until its first pass says it will wait for the next one.
    public string Run()
    {
        // The working directory Dir makes the batch's relative paths (csCache.xml, Temp,
        // ./Data/CloudServices) resolve inside the temp tree.
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "GalsaNor.dll")) { WorkingDirectory = Dir, RedirectStandardOutput = true };
        using Process p = Process.Start(info);
        string output = "";
        Task read = Task.Run(() =>
        {
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                output += line + "\n";
                // The batch loops and sleeps between passes. Stopping at its "will run again" line
                // keeps the first pass's output and ends the wait.
                if (line.Contains("El proceso se ejecutará de nuevo")) break;
            }
        });
        // A timeout makes Wait return false rather than throw. The process tree is then killed
        // either way, and whatever output was read is returned.
        read.Wait(TimeSpan.FromMinutes(2));
        p.Kill(true);
        return output;
    }

    public void Dispose()
    {
        // The server is killed first, because it is serving files from inside the tree about to be
        // deleted.
        ftp.Kill(true);
        Directory.Delete(Root, true);
    }
}

public class GalsaNorTests
{
    [Fact]
    public void UploadsEachFileToItsServerAndCleansTemp()
    {
        // Expects .smkt and .smkrz to go to socrates and .smklog and .zip to sfm. It also expects
        // old.smkr to vanish without being uploaded and s-off.smkt to stay in Temp, leaving
        // exactly four files on the server.
        using var f = new ProgramFolder();
        f.Write("Temp/s1.smkt", new string('t', 5000));
        f.Write("Temp/r1.smkrz", "replay");
        f.Write("Temp/s-off.smkt", "offline");
        f.Write("Temp/a.smklog", "log");
        f.Write("Temp/c.zip", "zip");
        f.Write("Temp/old.smkr", "smkr");

        string output = f.Run();

        Assert.Equal(new string('t', 5000), File.ReadAllText(Path.Combine(f.Ftp, "socrates/s1.smkt")));
        Assert.Equal("replay", File.ReadAllText(Path.Combine(f.Ftp, "socrates/r1.smkrz")));
        Assert.Equal("log", File.ReadAllText(Path.Combine(f.Ftp, "sfm/a.smklog")));
        Assert.Equal("zip", File.ReadAllText(Path.Combine(f.Ftp, "sfm/c.zip")));
        Assert.Equal(new[] { f.P("Temp/s-off.smkt") }, Directory.GetFiles(f.P("Temp")));
        Assert.Equal(4, Directory.GetFiles(f.Ftp, "*", SearchOption.AllDirectories).Length);
        // The 5000-character telemetry file next to tiny files makes both the partitioned and the
        // direct send messages appear.
        Assert.Contains("Enviando en modo particionado", output);
        Assert.Contains("Enviando en modo direct", output);
        Assert.Contains("No hay archivos pendientes de enviar, finalizando proceso...", output);
    }

    [Fact]
    public void FailedUploadIsTriedFiveTimesAndKeptForTheNextRun()
    {
        // A wrong password fails the socrates upload and sfm TransferType 2 fails the sfm one. A
        // 7000 ms batchInterval shows up as "7 segundos".
        using var f = new ProgramFolder(("FTP_pass", "wrong"), ("batchInterval", "7000"), ("sfmFTP_TransferType", "2"));
        string smkt = f.Write("Temp/s1.smkt", "telemetry");
        string smklog = f.Write("Temp/a.smklog", "log");

        string output = f.Run();

        Assert.Contains("[5/5] Enviando archivo s1.smkt", output);
        Assert.Contains("[5/5] Enviando archivo a.smklog", output);
        // No sixth attempt appears, so each file gets exactly five tries before being left in
        // Temp.
        Assert.DoesNotContain("[6/5]", output);
        Assert.Contains("El proceso se ejecutará de nuevo en 7 segundos", output);
        Assert.True(File.Exists(smkt));
        Assert.True(File.Exists(smklog));
        Assert.Empty(Directory.GetFiles(Path.Combine(f.Ftp, "socrates")));
    }

    [Fact]
    public void SharedFolderIsCleanedAndGetsTelemetryAndReplays()
    {
        // The eight-day-old file is purged and the recent one kept. s-1.smkt arrives renamed to
        // .csv and r-1.smkrz unchanged, while s-2.smkt adds nothing because s-2.csv already
        // exists, giving three files.
        using var f = new ProgramFolder();
        string shared = f.P(@"C:\Telemetry");
        string old = f.Write(@"C:\Telemetry/old.csv", "old", 8 * 24);
        string kept = f.Write(@"C:\Telemetry/s-2.csv", "kept");
        f.Write("Temp/s-1.smkt", "telemetry");
        f.Write("Temp/s-2.smkt", "new");
        f.Write("Temp/r-1.smkrz", "replay");

        f.Run();

        Assert.False(File.Exists(old));
        Assert.Equal("kept", File.ReadAllText(kept));
        Assert.Equal("telemetry", File.ReadAllText(Path.Combine(shared, "s-1.csv")));
        Assert.Equal("replay", File.ReadAllText(Path.Combine(shared, "r-1.smkrz")));
        Assert.Equal(3, Directory.GetFiles(shared).Length);
    }

    [Fact]
    public void CrashFolderIsZippedToTempAndRemoved()
    {
        using var f = new ProgramFolder();
        // Only the date-time-shaped folder is taken as a crash. It is zipped as hwid_yyyyMMdd,
        // sent to sfm and deleted, while the plain "2024" folder is left alone.
        f.Write("2024-05-06-10-00/sub/dump.txt", "crash");
        f.Write("2024/notes.txt", "not a crash");

        string output = f.Run();

        Assert.Contains("Folder crash detectado! --> " + f.P("2024-05-06-10-00"), output);
        Assert.True(File.Exists(Path.Combine(f.Ftp, "sfm/" + f.Hwid + "_20240506.zip")));
        Assert.DoesNotContain("Error", output);
        Assert.False(Directory.Exists(f.P("2024-05-06-10-00")));
        Assert.True(File.Exists(f.P("2024/notes.txt")));
    }

    [Fact]
    public void CloudServicesLogsAreRenamedWhenOldAndLauncherLogsDeleted()
    {
        using var f = new ProgramFolder();
        // The two-hour-old log is renamed hwid_old.csLog, uploaded to sfm and removed, and the new
        // one stays. launcher.log lives in Root's Data/CloudServices, above Dir.
        f.Write("Data/CloudServices/old.log", "old", 2);
        string recent = f.Write("Data/CloudServices/new.log", "new");
        string launcher = Path.Combine(f.Root, "Data/CloudServices/launcher.log");
        File.WriteAllText(launcher, "launcher");

        string output = f.Run();

        Assert.Contains("Renombrado archivo a : ./Data/CloudServices/" + f.Hwid + "_old.csLog", output);
        Assert.Equal("old", File.ReadAllText(Path.Combine(f.Ftp, "sfm/" + f.Hwid + "_old.csLog")));
        Assert.Equal(new[] { recent }, Directory.GetFiles(f.P("Data/CloudServices")));
        Assert.False(File.Exists(launcher));
    }

    [Fact]
    public void SoftwareType18OnlySendsToSfm()
    {
        // With softwareType 18 only the sfm path runs. No shared folder is created, .smkt and
        // .smkr stay in Temp, and socrates receives nothing.
        using var f = new ProgramFolder(("softwareType", "18"));
        string smkt = f.Write("Temp/s1.smkt", "telemetry");
        string smkr = f.Write("Temp/old.smkr", "smkr");
        f.Write("Temp/a.smklog", "log");

        f.Run();

        Assert.False(Directory.Exists(f.P(@"C:\Telemetry")));
        Assert.True(File.Exists(smkt));
        Assert.True(File.Exists(smkr));
        Assert.Equal("log", File.ReadAllText(Path.Combine(f.Ftp, "sfm/a.smklog")));
        Assert.Empty(Directory.GetFiles(Path.Combine(f.Ftp, "socrates")));
    }
}
