/*
 * Prepares a Windows machine for Welbera. It checks prerequisites through the registry and file
 * system, then downloads installers and the application zip to the temp folder and runs them
 * silently. It then restores the Welbera database from a template backup and writes
 * connection.json for the installed programs. ActiveInstance is shared state: ActiveDataSource,
 * SharedDataSource, ActiveSqlService and ActiveServiceAccount are all derived from it, so callers
 * must set it before the SQL, permission and network steps. Most SQL work logs in as sa with
 * SaPassword, so InstallSqlServerAsync or ResetSaViaWindowsAuthAsync must have set that password
 * first. Status text goes out through the Log callback, and download fractions go out through
 * IProgress.
 */
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace Welbera.Setup;

/// <summary>
/// The instance is configured through init/set properties and then driven by calling its steps in
/// order. The static helpers only read the registry, file system or a given connection, and they
/// need no instance state.
/// </summary>
public sealed class SetupEngine
{
    /// <summary>
    /// DownloadAsync concatenates bare file names to BaseUrl with no separator, so a base URL like
    /// this one needs its trailing slash.
    /// </summary>
    public const string DefaultBaseUrl = "https://downloads.example/installation/";
    /// <summary>
    /// This is a bare name, so it resolves against BaseUrl. FileSql and FileSsms below are full
    /// URLs, which contain "://" and bypass BaseUrl entirely.
    /// </summary>
    public const string FileRuntime = "windowsdesktop-runtime-9-win-x64.exe";
    public const string FileSql = "https://downloads.example/installation/SQLEXPRADV_x64_ENU.exe";
    public const string FileSsms = "https://downloads.example/installation/SSMS-Setup-ENU_19.3.exe";
    public const string FileApp = "WelberaUpdate.zip";
    /// <summary>
    /// Used as the instance name for a fresh install and as the starting value of ActiveInstance.
    /// </summary>
    public const string SqlInstance = "SQL2022EXPRESS";
    public const string DbName = "Welbera";
    /// <summary>
    /// InstallSqlServerAsync and ResetSaViaWindowsAuthAsync apply SaPassword with CHECK_POLICY =
    /// OFF, so it does not have to meet the rules the temporary install password is built to
    /// satisfy.
    /// </summary>
    public const string DefaultSaPassword = "pos";
    public const string DefaultDbFileDir = @"C:\Welbera Database";
    /// <summary>
    /// The infinite timeout keeps large installer downloads from hitting HttpClient's default
    /// 100-second limit. The version checks below add their own 15-second cancellation instead.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Pin is the shortcut label, so the .lnk file becomes "&lt;Pin&gt;.lnk". TryPinToTaskbar finds
    /// "Welbera.lnk" and "Welbera POS.lnk" by these labels, so renaming a label changes which
    /// shortcuts get pinned.
    /// </summary>
    private static readonly (string Pin, string Exe)[] ShortcutApps =
    [
        ("Welbera", "Welbera.exe"),
        ("Welbera POS", "Welbera.POS.exe"),
        ("Welbera Database", "Welbera.Database.exe"),
        ("Welbera Update", "Welbera.Update.exe"),
        ("Welbera Backup", "Welbera.Backup.exe"),
    ];

    /// <summary>
    /// Must end with '/': DownloadAsync, RequiredDbVersionAsync and IsUpdateAvailableAsync append
    /// file names to it directly.
    /// </summary>
    public required string BaseUrl { get; init; }
    /// <summary>โฟลเดอร์ที่เลือกเก็บ .mdf/.ldf (default C:\Welbera Database)</summary>
    public string DbFileDir { get; set; } = DefaultDbFileDir;
    /// <summary>รหัส sa ของระบบ (default pos)</summary>
    public string SaPassword { get; init; } = DefaultSaPassword;
    /// <summary>
    /// Receives every status message. It may be null, in which case messages are dropped.
    /// </summary>
    public Action<string>? Log { get; init; }

    /// <summary>instance ที่ใช้ในการตั้งค่าครั้งนี้ — MSSQLSERVER (รายการแรก) หรือ SQL2022EXPRESS (fresh install)</summary>
    public string ActiveInstance { get; set; } = SqlInstance;
    /// <summary>Data Source สำหรับต่อใน Setup เอง (MSSQLSERVER ไม่มี instance segment)</summary>
    public string ActiveDataSource => ActiveInstance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
        ? "localhost" : $@"localhost\{ActiveInstance}";
    /// <summary>Data Source ที่ connection.json เก็บให้เครื่องอื่นต่อ — ใช้ MachineName แทน localhost</summary>
    public string SharedDataSource => ActiveInstance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
        ? Environment.MachineName
        : $@"{Environment.MachineName}\{ActiveInstance}";

    /// <summary>
    /// The Windows service name: the default instance is MSSQLSERVER, and a named instance is
    /// MSSQL$&lt;name&gt;, e.g. SQL2022EXPRESS → MSSQL$SQL2022EXPRESS. EnableNetworkAsync uses it
    /// to restart the service and to find its ImagePath.
    /// </summary>
    public string ActiveSqlService => ActiveInstance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
        ? "MSSQLSERVER" : $"MSSQL${ActiveInstance}";
    /// <summary>
    /// Per-service account, e.g. NT SERVICE\MSSQL$SQL2022EXPRESS. SetupDatabaseAsync grants it
    /// rights on DbFileDir and on the .bak before RESTORE reads and writes those files.
    /// </summary>
    public string ActiveServiceAccount => $@"NT SERVICE\{ActiveSqlService}";

    /// <summary>
    /// Safe to call with no Log set; the message is simply not delivered.
    /// </summary>
    private void Report(string msg) => Log?.Invoke(msg);

    /// <summary>
    /// Logs in as sa against the local data source, using BranchConnection's 15-second default
    /// timeout and TrustServerCertificate.
    /// </summary>
    private string SaConn(string db) => new BranchConnection(ActiveDataSource, db, "sa", SaPassword).ConnectionString();

    // ---------- การตรวจสอบ ----------

    public static bool HasDotnet9Desktop()
    {
        // Looks only under the 64-bit Program Files dotnet shared folder for the desktop runtime.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "dotnet", "shared", "Microsoft.WindowsDesktop.App");
        // Any version folder starting with "9." counts, e.g. "9.0.4" matches and "8.0.11" does
        // not. Only the folder's presence is tested.
        return Directory.Exists(dir) && Directory.GetDirectories(dir, "9.*").Length > 0;
    }

    /// <summary>instance names ที่ลง SQL Server 2022 (MSSQL16.*) — พร้อม instance id</summary>
    public sealed record SqlInstanceInfo(string Name, string InstanceId, string? Collation);

    public static string? InstanceIdOf(string instanceName)
    {
        // Instance names are value names under this key, and each value's data is the instance id.
        // The result is null when the key or value is missing or is not a string.
        using var rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        return rk?.GetValue(instanceName) as string;
    }

    public static List<SqlInstanceInfo> Installed2022Instances()
    {
        var result = new List<SqlInstanceInfo>();
        // A missing key means no SQL Server instances are registered, so an empty list is
        // returned.
        using var names = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        if (names == null) return result;
        foreach (var name in names.GetValueNames())
        {
            // Only ids with the MSSQL16. prefix are kept; instances of other major versions are
            // skipped.
            if (names.GetValue(name) is not string instanceId
                || !instanceId.StartsWith("MSSQL16.", StringComparison.OrdinalIgnoreCase))
                continue;
            using var setup = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\Microsoft\Microsoft SQL Server\{instanceId}\Setup");
            // Collation is read from the instance's Setup key and stays null if that key or value
            // is absent.
            result.Add(new SqlInstanceInfo(name, instanceId, setup?.GetValue("Collation") as string));
        }
        return result;
    }

    public static bool SsmsInstalled()
    {
        // Both uninstall views are scanned because 32-bit installers register under WOW6432Node on
        // 64-bit Windows.
        foreach (var view in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                                     @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
        {
            using var uninst = Registry.LocalMachine.OpenSubKey(view);
            if (uninst == null) continue;
            foreach (var sub in uninst.GetSubKeyNames())
            {
                using var k = uninst.OpenSubKey(sub);
                // A substring match on DisplayName, so any edition or language variant of the
                // product name containing it counts. The scan stops at the first hit.
                if (k?.GetValue("DisplayName") is string name &&
                    name.Contains("SQL Server Management Studio", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>เชื่อม sa@instance ได้ไหม — ใช้ตรวจว่าระบบนี้เคยตั้ง Welbera ไว้แล้วหรือยัง</summary>
    public async Task<bool> CanConnectSaAsync(CancellationToken ct = default)
    {
        // A wrong password, a stopped instance and a timeout all become false, so callers cannot
        // tell these cases apart.
        try
        {
            await using var cn = new SqlConnection(SaConn("master"));
            await cn.OpenAsync(ct);
            return true;
        }
        catch { return false; }
    }

    /// <summary>DB Welbera อยู่ใน instance นี้แล้วหรือยัง</summary>
    public async Task<bool> DatabaseExistsAsync(CancellationToken ct = default)
    {
        try
        {
            await using var cn = new SqlConnection(SaConn("master"));
            await cn.OpenAsync(ct);
            // DB_ID returns NULL when the database is absent. The CASE/CAST makes the scalar an
            // int so the `is int` test below matches. The name is written literally here rather
            // than taken from DbName.
            await using var cmd = new SqlCommand("SELECT CAST(CASE WHEN DB_ID(N'Welbera') IS NULL THEN 0 ELSE 1 END AS int)", cn);
            // A failed connection also returns false, the same as a database that does not exist.
            return await cmd.ExecuteScalarAsync(ct) is int i && i == 1;
        }
        catch { return false; }
    }

    // ---------- ดาวน์โหลด ----------

    /// <summary>ดาวน์โหลดไฟล์มาเก็บใน temp คืน path เต็ม</summary>
    public async Task<string> DownloadAsync(string fileOrUrl, IProgress<double>? progress, CancellationToken ct = default)
    {
        // รับได้ทั้งชื่อไฟล์ (ต่อท้าย BaseUrl) หรือ URL เต็ม
        string url = fileOrUrl.Contains("://") ? fileOrUrl : BaseUrl + fileOrUrl;
        // The file name is the text after the last '/', unescaped; e.g.
        // ".../SQLEXPRADV_x64_ENU.exe" → "SQLEXPRADV_x64_ENU.exe", and "%20" becomes a space.
        string fileName = Uri.UnescapeDataString(url[(url.LastIndexOf('/') + 1)..]);
        // The download always lands in the temp folder under that name, and File.Create below
        // overwrites an earlier copy.
        string target = Path.Combine(Path.GetTempPath(), fileName);
        Report($"กำลังดาวน์โหลด {fileName}...");

        // ResponseHeadersRead lets the body stream to disk instead of buffering a whole installer
        // in memory. EnsureSuccessStatusCode throws on a non-2xx status before the target file is
        // created.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // The value is -1 when the server sends no Content-Length; the loop then copies without
        // reporting progress.
        long total = resp.Content.Headers.ContentLength ?? -1;

        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(target);
        var buffer = new byte[81920];
        long done = 0;
        int n;
        // Copies in chunks of up to 81,920 bytes and reports a 0..1 fraction after each chunk,
        // e.g. 40,960,000 of 81,920,000 bytes → 0.5.
        while ((n = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            done += n;
            if (total > 0) progress?.Report((double)done / total);
        }
        return target;
    }

    // ---------- ติดตั้ง ----------

    /// <summary>รันโปรแกรมโดยไม่เปิดหน้าต่าง — สืบทอดสิทธิ์ของ process นี้ รอจนจบแล้วคืน exit code</summary>
    private static async Task<int> RunAsync(string file, string args, CancellationToken ct)
    {
        // UseShellExecute = false is required for CreateNoWindow to apply. The child runs with
        // this process's token, so it is elevated only if setup is.
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true };
        var p = Process.Start(psi)!;
        // Cancelling the token ends the wait with OperationCanceledException, but the child
        // process keeps running.
        await p.WaitForExitAsync(ct);
        // The exit code is only returned; each caller decides which codes count as success.
        return p.ExitCode;
    }

    public async Task InstallRuntimeAsync(IProgress<double> dl, CancellationToken ct = default)
    {
        string exe = await DownloadAsync(FileRuntime, dl, ct);
        Report("กำลังติดตั้ง .NET 9 Runtime...");
        int code = await RunAsync(exe, "/install /quiet /norestart", ct);
        // Exit code 3010 means the install succeeded and a restart is pending, so it is accepted
        // alongside 0.
        if (code != 0 && code != 3010) // 3010 = ต้อง restart แต่ติดตั้งแล้ว
            throw new InvalidOperationException($".NET Runtime ติดตั้งไม่สำเร็จ (exit {code})");
    }

    public async Task InstallSqlServerAsync(IProgress<double> dl, CancellationToken ct = default)
    {
        // FileSql is a full URL, so this download ignores BaseUrl.
        string exe = await DownloadAsync(FileSql, dl, ct);
        // SA password ชั่วคราวต้องผ่าน policy (ตัวพิมพ์ใหญ่/เล็ก/ตัวเลข/สัญลักษณ์)
        string tempSa = "Sf#" + Guid.NewGuid().ToString("N")[..16] + "!9";
        // tempSa above takes 16 lowercase hex characters from the GUID, wrapped in "Sf#" and "!9".
        // That gives 21 characters with an uppercase letter, lowercase letters, digits and
        // symbols.
        Report("กำลังติดตั้ง SQL Server 2022 Express... (ขั้นนี้ใช้เวลาหลายนาที)");
        // Mixed-mode authentication lets sa log in. The collation matches RequiredCollation, and
        // local Administrators become sysadmins so Windows-authenticated admins can still connect.
        string args =
            $"/Q /IACCEPTSQLSERVERLICENSETERMS /ACTION=Install /FEATURES=SQLEngine" +
            $" /INSTANCENAME={SqlInstance} /SECURITYMODE=SQL /SAPWD=\"{tempSa}\"" +
            $" /SQLCOLLATION=Thai_CI_AS /TCPENABLED=1 /SQLSYSADMINACCOUNTS=\"BUILTIN\\Administrators\"";
        int code = await RunAsync(exe, args, ct);
        // Any other exit code aborts before the sa password is changed, so the temporary password
        // is never used for a failed install.
        if (code != 0 && code != 3010)
            throw new InvalidOperationException($"SQL Server ติดตั้งไม่สำเร็จ (exit {code})");

        // เปลี่ยนรหัส sa จากรหัสชั่วคราวเป็นรหัสของระบบ
        Report("ตั้งรหัสผ่าน sa...");
        // The fresh install always uses SqlInstance, so this targets that instance directly
        // instead of ActiveDataSource.
        await using var cn = new SqlConnection($@"Server=localhost\{SqlInstance};Database=master;User Id=sa;Password={tempSa};TrustServerCertificate=True");
        await cn.OpenAsync(ct);
        // Single quotes are doubled to embed SaPassword in an N'' literal. ENABLE makes sure the
        // sa login can be used afterwards.
        await using var cmd = new SqlCommand(
            $"ALTER LOGIN [sa] WITH PASSWORD = N'{SaPassword.Replace("'", "''")}', CHECK_POLICY = OFF; ALTER LOGIN [sa] ENABLE;", cn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>ตั้งรหัส sa ของระบบผ่าน Windows Auth — ใช้ตอนกู้คืน instance ที่มีอยู่แล้ว (ไม่รู้รหัส sa เดิม)</summary>
    public async Task ResetSaViaWindowsAuthAsync(CancellationToken ct = default)
    {
        Report("รีเซ็ตรหัสผ่าน sa ผ่าน Windows Authentication...");
        // Windows authentication only succeeds if the current Windows user maps to a login allowed
        // to alter sa, e.g. a sysadmin member.
        await using var cn = new SqlConnection(
            $@"Server={ActiveDataSource};Database=master;Integrated Security=SSPI;TrustServerCertificate=True;Connect Timeout=15");
        await cn.OpenAsync(ct);
        // The same statement InstallSqlServerAsync runs, so both paths leave sa with SaPassword
        // and enabled.
        await using var cmd = new SqlCommand(
            $"ALTER LOGIN [sa] WITH PASSWORD = N'{SaPassword.Replace("'", "''")}', CHECK_POLICY = OFF; ALTER LOGIN [sa] ENABLE;", cn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task InstallSsmsAsync(IProgress<double> dl, CancellationToken ct = default)
    {
        // FileSsms is a full URL, so BaseUrl is not used.
        string exe = await DownloadAsync(FileSsms, dl, ct);
        Report("กำลังติดตั้ง SQL Management Studio... (ขั้นนี้ใช้เวลาหลายนาที)");
        int code = await RunAsync(exe, "/Install /Quiet /Norestart", ct);
        // Exit code 3010, a pending restart, is treated as success as in the other installers.
        if (code != 0 && code != 3010)
            throw new InvalidOperationException($"SSMS ติดตั้งไม่สำเร็จ (exit {code})");
    }

    public async Task InstallAppFilesAsync(string targetDir, IProgress<double> dl, CancellationToken ct = default)
    {
        // FileApp is a bare name, so the zip comes from BaseUrl.
        string zip = await DownloadAsync(FileApp, dl, ct);
        Report("กำลังแตกไฟล์โปรแกรม...");
        // Creating the directory does nothing when it already exists, so reruns and upgrades
        // proceed.
        Directory.CreateDirectory(targetDir);
        // overwrite:true = upgrade ทับเวอร์ชันเดิม
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, targetDir, overwriteFiles: true);
        // Deleting the temp zip is optional cleanup, and a failure here does not fail the step.
        try { File.Delete(zip); } catch { }
    }

    /// <summary>สร้างฐานข้อมูลจาก Welbera_Template.bak (ถ้ายังไม่มี) แล้วเขียน connection.json</summary>
    public async Task SetupDatabaseAsync(string targetDir, CancellationToken ct = default)
    {
        // Needs sa to already accept SaPassword on ActiveDataSource; otherwise OpenAsync throws.
        await using var cn = new SqlConnection(SaConn("master"));
        await cn.OpenAsync(ct);

        await using var chk = new SqlCommand("SELECT CAST(CASE WHEN DB_ID(N'Welbera') IS NULL THEN 0 ELSE 1 END AS int)", cn);
        // When the database exists, the restore is skipped but connection.json is still written,
        // so rerunning setup leaves existing data alone.
        if (await chk.ExecuteScalarAsync(ct) is int exists && exists == 1)
        {
            Report("ฐานข้อมูล Welbera มีอยู่แล้ว — ข้ามการสร้าง");
        }
        else
        {
            // The template ships inside the application zip, so InstallAppFilesAsync must run
            // before this step.
            string bak = Path.Combine(targetDir, "Welbera_Template.bak");
            if (!File.Exists(bak))
                throw new FileNotFoundException($"ไม่พบ Welbera_Template.bak ในชุดโปรแกรม ({bak})");

            // กันชน: ฐานข้อมูลอื่นที่ใช้ไฟล์ชื่อขึ้นต้นด้วย Welbera อยู่แล้ว
            await using (var existing = new SqlCommand(
                "SELECT DB_NAME(database_id), physical_name FROM sys.master_files", cn))
            await using (var r = await existing.ExecuteReaderAsync(ct))
            {
                // Any database file on the instance whose base name starts with "Welbera",
                // ignoring case (e.g. "welbera_old.mdf"), could clash with the names the restore
                // assigns below.
                var conflicts = new List<string>();
                while (await r.ReadAsync(ct))
                {
                    string phys = r.GetString(1);
                    if (Path.GetFileNameWithoutExtension(phys).StartsWith(DbName, StringComparison.OrdinalIgnoreCase))
                        conflicts.Add($"{r.GetString(0)} ({Path.GetFileName(phys)})");
                }
                // Distinct drops repeated entries before they are listed in the message; one or
                // more conflicts stop the restore.
                if (conflicts.Count > 0)
                    throw new InvalidOperationException(
                        $"ติดตั้งฐานข้อมูลใหม่ไม่ได้ — มีฐานข้อมูลอื่น attach ไฟล์ชื่อ {DbName} อยู่: "
                        + string.Join(", ", conflicts.Distinct()) + " — กรุณา detach/ลบฐานเดิมก่อน แล้วติดตั้งใหม่อีกครั้ง");
            }

            Directory.CreateDirectory(DbFileDir);
            // Checks the disk as well as the catalog, since files left by a detached database
            // would block RESTORE from creating files with the same names.
            var leftovers = Directory.GetFiles(DbFileDir, "Welbera*").Select(Path.GetFileName).ToList();
            if (leftovers.Count > 0)
                throw new InvalidOperationException(
                    $"ติดตั้งฐานข้อมูลใหม่ไม่ได้ — พบไฟล์ค้างใน {DbFileDir}: {string.Join(", ", leftovers)} — กรุณาย้าย/ลบไฟล์เดิมก่อน แล้วติดตั้งใหม่อีกครั้ง");

            // (OI)(CI)F grants full control that is inherited by files and subfolders created
            // later, such as the restored .mdf and .ldf. icacls exit codes are not checked.
            await RunAsync("icacls", $"\"{DbFileDir}\" /grant \"{ActiveServiceAccount}:(OI)(CI)F\"", ct);
            // Read access is enough for the service account to read the backup file during
            // RESTORE.
            await RunAsync("icacls", $"\"{bak}\" /grant \"{ActiveServiceAccount}:R\"", ct);
            Report("กำลังสร้างฐานข้อมูล...");

            // MOVE ทุกไฟล์ใน backup ไปไว้ใน DbFileDir ด้วยชื่อมาตรฐาน
            var moves = new List<string>();
            // FILELISTONLY lists the backup's logical files. CommandTimeout 0 removes the time
            // limit for large backups.
            await using (var r = await new SqlCommand(
                $"RESTORE FILELISTONLY FROM DISK = N'{bak.Replace("'", "''")}'", cn) { CommandTimeout = 0 }.ExecuteReaderAsync(ct))
            {
                // Data and log files are counted separately so each kind gets its own naming
                // sequence.
                var dataIdx = 0; var logIdx = 0;
                while (await r.ReadAsync(ct))
                {
                    string logical = r.GetString(r.GetOrdinal("LogicalName"));
                    bool isLog = r.GetString(r.GetOrdinal("Type")) == "L";
                    // First log → Welbera_log.ldf, second → Welbera_log2.ldf (logIdx is already 2
                    // after the post-increment). First data file → Welbera.mdf, second →
                    // Welbera_1.ndf.
                    string name = isLog
                        ? (logIdx++ == 0 ? $"{DbName}_log.ldf" : $"{DbName}_log{logIdx}.ldf")
                        : (dataIdx++ == 0 ? $"{DbName}.mdf" : $"{DbName}_{dataIdx - 1}.ndf");
                    // Each logical file is relocated into DbFileDir, with quotes doubled in both
                    // the logical name and the path.
                    moves.Add($"MOVE N'{logical.Replace("'", "''")}' TO N'{DbFileDir.Replace("'", "''")}\\{name}'");
                }
            }
            // There is no REPLACE option, so this relies on the existence and conflict checks
            // above. CommandTimeout 0 lets a long restore finish.
            await using var rs = new SqlCommand(
                $"RESTORE DATABASE [{DbName}] FROM DISK = N'{bak.Replace("'", "''")}' WITH {string.Join(", ", moves)}", cn) { CommandTimeout = 0 };
            await rs.ExecuteNonQueryAsync(ct);
            Report("สร้างฐานข้อมูลเสร็จ");
        }

        // Uses SharedDataSource, the machine name rather than localhost, so other machines can
        // connect with this file. The branch is the head office id.
        WriteConnectionJson(targetDir, new BranchConnection(SharedDataSource, DbName, "sa", SaPassword), HeadOfficeBrnId);
    }

    /// <summary>รหัสสาขาสำนักงานใหญ่</summary>
    public const long HeadOfficeBrnId = 100;
    /// <summary>
    /// The same collation that InstallSqlServerAsync passes as /SQLCOLLATION.
    /// </summary>
    public const string RequiredCollation = "Thai_CI_AS";

    public sealed record BranchConnection(string Server, string Database, string User, string Password)
    {
        /// <summary>
        /// Builds the string through SqlConnectionStringBuilder, so values containing ';' or '='
        /// are quoted correctly.
        /// </summary>
        public string ConnectionString(int timeoutSeconds = 15) => new SqlConnectionStringBuilder
        {
            DataSource = Server,
            InitialCatalog = Database,
            UserID = User,
            Password = Password,
            TrustServerCertificate = true,
            ConnectTimeout = timeoutSeconds,
        }.ConnectionString;
    }

    public sealed record BranchRow(long Id, string Code, string Name)
    {
        /// <summary>
        /// A blank code shows the name alone; otherwise code and name are joined by two spaces,
        /// e.g. ("B01", "Shop") → "B01  Shop".
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Code) ? Name : Code + "  " + Name;
    }

    /// <summary>
    /// DbVersion and ServerMachine are null when the query for that value failed or returned
    /// nothing.
    /// </summary>
    public sealed record BranchProbe(List<BranchRow> Branches, decimal? DbVersion, string? ServerMachine);

    /// <summary>
    /// BrnId is 0 when connection.json has no usable BrnId.
    /// </summary>
    public sealed record ExistingConnection(BranchConnection Connection, long BrnId);

    /// <summary>เชื่อม DB สาขา + ดึงรายการสาขา/เวอร์ชันปัจจุบัน/ชื่อเครื่องของเซิร์ฟเวอร์</summary>
    public static async Task<BranchProbe> ProbeBranchDatabaseAsync(BranchConnection c, CancellationToken ct = default)
    {
        // Unlike the other SQL steps, this connects with whatever credentials the caller supplies,
        // not sa on the local instance.
        await using var cn = new SqlConnection(c.ConnectionString(15));
        await cn.OpenAsync(ct);
        await using (var check = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID('dbo.Brn') IS NOT NULL AND OBJECT_ID('dbo.ConfigDb') IS NOT NULL THEN 1 ELSE 0 END", cn))
        {
            // Both tables must exist; otherwise the database is rejected as not being a Welbera
            // database.
            if (await check.ExecuteScalarAsync(ct) is not int ok || ok != 1)
                throw new InvalidOperationException($"ฐานข้อมูล {c.Database} ไม่ใช่ฐานข้อมูลของ Welbera");
        }

        var branches = new List<BranchRow>();
        // Lists active branches except the head office, ordered by code then id. ISNULL keeps
        // GetString from failing on NULL columns.
        await using (var cmd = new SqlCommand(
            $"SELECT Id, ISNULL(BrnCode, ''), ISNULL(BrnName, '') FROM dbo.Brn WHERE IsActive = 1 AND Id <> {HeadOfficeBrnId} ORDER BY BrnCode, Id", cn))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
                branches.Add(new BranchRow(r.GetInt64(0), r.GetString(1), r.GetString(2)));
        }

        decimal? ver = null;
        try
        {
            await using var cmd = new SqlCommand("SELECT TOP 1 DBVersion FROM dbo.ConfigDb", cn);
            // A missing table, column or row, or a NULL value, leaves ver null. The invariant
            // culture makes "1.5" parse the same on every regional setting.
            if (await cmd.ExecuteScalarAsync(ct) is var o && o is not null && o is not DBNull)
                ver = Convert.ToDecimal(o, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { /* ไม่มีค่า → อนุญาต */ }

        string? machine = null;
        try
        {
            await using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('MachineName') AS nvarchar(128))", cn);
            // Reports the server's machine name. Any failure leaves it null rather than failing
            // the probe.
            machine = await cmd.ExecuteScalarAsync(ct) as string;
        }
        catch { /* best effort */ }

        return new BranchProbe(branches, ver, machine);
    }

    /// <summary>schema ล่าสุด (จาก welbera_version.json ที่ BaseUrl) — บนสาขา ห้ามสูงกว่านี้</summary>
    public async Task<decimal?> RequiredDbVersionAsync(CancellationToken ct = default)
    {
        try
        {
            using var lcts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token gives up after 15 seconds even if the caller's token is never
            // cancelled.
            lcts.CancelAfter(TimeSpan.FromSeconds(15)); // best effort — ห้ามค้างหน้าตั้งค่า
            byte[] data = await Http.GetByteArrayAsync(BaseUrl + "welbera_version.json", lcts.Token);
            // StripBom removes a UTF-8 byte order mark first, because JSON parsing from raw bytes
            // does not skip it. ToArray is needed because Parse takes memory, not a span.
            using var doc = JsonDocument.Parse(StripBom(data).ToArray());
            if (doc.RootElement.TryGetProperty("dbVersion", out var prop))
            {
                // Accepts dbVersion as a JSON string or a number, e.g. "12.3" or 12.3 → 12.3m.
                // Other value kinds reach TryParse as raw text and fail.
                string raw = prop.ValueKind == JsonValueKind.String ? prop.GetString()! : prop.GetRawText();
                if (decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var v)) return v;
            }
        }
        catch { /* ไม่ดึง/อ่านไม่ได้ → อนุญาต */ }
        // Null stands for "unknown", whether from a network failure, invalid JSON, a missing
        // property or unparsable text.
        return null;
    }

    public void WriteConnectionJson(string targetDir, BranchConnection c, long brnId)
    {
        // Credentials are written exactly as given; the "enc:" form that ReadExistingConnection
        // also accepts is not produced here.
        var obj = new Dictionary<string, object?>
        {
            ["DataSource"] = c.Server,
            ["InitialCatalog"] = c.Database,
            ["UserId"] = c.User,
            ["Password"] = c.Password,
            ["TrustServerCertificate"] = true,
            ["BrnId"] = brnId,
        };
        var opt = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        Directory.CreateDirectory(targetDir);
        // Overwrites any existing connection.json in targetDir.
        File.WriteAllText(Path.Combine(targetDir, "connection.json"), JsonSerializer.Serialize(obj, opt));
        Report("เขียน connection.json แล้ว");
    }

    /// <summary>อ่าน connection.json ที่มีอยู่แล้ว (รัน installer ซ้ำ / กู้คืนเครื่องเดิม) — คืน null ถ้าไม่มีหรืออ่านไม่ได้</summary>
    public static ExistingConnection? ReadExistingConnection(string targetDir)
    {
        try
        {
            string path = Path.Combine(targetDir, "connection.json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(StripBom(File.ReadAllBytes(path)).ToArray());
            var root = doc.RootElement;
            // Missing or non-string properties become "", so a partial file still yields a
            // connection with empty fields.
            string S(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()! : "";
            // BrnId must be a JSON number that fits in an Int64; anything else gives 0.
            long brnId = root.TryGetProperty("BrnId", out var b) && b.TryGetInt64(out var id) ? id : 0;
            // The user and password may be stored in "enc:" form and are decoded through
            // Unprotect; the server and database are taken as they are.
            return new ExistingConnection(new BranchConnection(S("DataSource"), S("InitialCatalog"),
                Unprotect(S("UserId")), Unprotect(S("Password"))), brnId);
        }
        catch { return null; }
    }

    // ค่าที่ขึ้นต้นด้วย "enc:" = base64 ของ IV(16 ไบต์) + ciphertext AES-CBC; ถอดไม่ได้ → คืนค่าว่าง
    private static string Unprotect(string value)
    {
        // Values without the exact "enc:" prefix (case-sensitive) are returned unchanged.
        if (!value.StartsWith("enc:", StringComparison.Ordinal)) return value;
        try
        {
            // The AES-256 key is the SHA-256 digest of a fixed UTF-8 string, so it is always 32
            // bytes.
            var key = SHA256.HashData(Encoding.UTF8.GetBytes("CHANGE_ME_CONNECTION_CONFIG_KEY"));
            var raw = Convert.FromBase64String(value[4..]);
            using var aes = Aes.Create();
            aes.Key = key;
            // The first 16 decoded bytes are the IV and the rest is the ciphertext; e.g. a 48-byte
            // blob gives a 32-byte ciphertext and at most 31 bytes of text after PKCS7. Invalid
            // base64, a short blob or a bad key or padding ends in the catch, which returns "".
            return Encoding.UTF8.GetString(aes.DecryptCbc(raw.AsSpan(16), raw.AsSpan(0, 16), PaddingMode.PKCS7));
        }
        catch { return ""; }
    }

    public void CreateShortcuts(string targetDir, bool serverTools = true)
    {
        // สร้าง .lnk ผ่าน COM WScript.Shell
        var shellType = Type.GetTypeFromProgID("WScript.Shell")!;
        // WScript.Shell is used late-bound through dynamic, so member typos fail only at run time.
        dynamic shell = Activator.CreateInstance(shellType)!;
        string desktopCommon = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        // The Start menu subfolder is named after DbName, under the all-users programs folder.
        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), DbName);
        Directory.CreateDirectory(programs);

        // The same set of shortcuts goes to both the all-users desktop and the Start menu folder.
        foreach (string dir in new[] { desktopCommon, programs })
        {
            foreach (var (label, exe) in ShortcutApps)
            {
                string exePath = Path.Combine(targetDir, exe);
                // Programs absent from targetDir are skipped, so a partial package still gets
                // shortcuts for what it contains.
                if (!File.Exists(exePath)) continue;
                // Without server tools, the backup program gets no shortcut.
                if (!serverTools && exe == "Welbera.Backup.exe") continue;
                dynamic sc = shell.CreateShortcut(Path.Combine(dir, $"{label}.lnk"));
                sc.TargetPath = exePath;
                sc.WorkingDirectory = targetDir;
                // Save writes the .lnk to the path given to CreateShortcut.
                sc.Save();
            }
        }
        Report("สร้าง shortcut แล้ว");
        // ปักหมุด taskbar: ไม่มี API สาธารณะ — ใช้ verb ของ Shell แบบ best effort
        TryPinToTaskbar(Path.Combine(desktopCommon, "Welbera.lnk"));
        // Pinning reads the desktop copies created above, so it only happens for programs that got
        // a shortcut.
        TryPinToTaskbar(Path.Combine(desktopCommon, "Welbera POS.lnk")); // แอป POS
    }

    private void TryPinToTaskbar(string lnkPath)
    {
        try
        {
            // Missing shortcuts, e.g. when the exe was absent, are skipped quietly.
            if (!File.Exists(lnkPath)) return;
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;
            dynamic folder = shell.Namespace(Path.GetDirectoryName(lnkPath)!);
            dynamic item = folder.ParseName(Path.GetFileName(lnkPath))!;
            // The item's context-menu verbs are searched by display name.
            foreach (var verb in item.Verbs())
            {
                // '&' accelerator markers are removed before matching. Both the English verb and
                // Thai display names are recognised.
                string name = ((string)verb.Name).Replace("&", "");
                if (name.Equals("Pin to taskbar", StringComparison.OrdinalIgnoreCase)
                    || (name.Contains("ปักหมุด") && (name.Contains("ทาสก์บาร์") || name.Contains("แถบงาน"))))
                {
                    // Only the first matching verb runs. Errors anywhere end in the catch with no
                    // message.
                    verb.DoIt();
                    Report($"pin {Path.GetFileNameWithoutExtension(lnkPath)} บน taskbar แล้ว");
                    break;
                }
            }
        }
        catch { /* pin ไม่ได้ → ใช้ shortcut บน desktop แทน */ }
    }

    // ---------- สำรองข้อมูลอัตโนมัติ ----------

    /// <summary>ตั้ง DB backup อัตโนมัติ — ให้ Welbera.Backup.exe ลงงานใน Task Scheduler (/install-task)</summary>
    public async Task InstallBackupTaskAsync(string targetDir, CancellationToken ct = default)
    {
        // The scheduled task is created by the backup program itself with /install-task. Without
        // it, this step only logs that it was skipped.
        string exe = Path.Combine(targetDir, "Welbera.Backup.exe");
        if (!File.Exists(exe)) { Report("ข้ามสำรองข้อมูลอัตโนมัติ (ไม่พบ Welbera.Backup.exe)"); return; }
        try
        {
            // Exit code 0 counts as success. Both failure and exceptions are only reported and
            // never thrown, so setup continues.
            int code = await RunAsync(exe, "/install-task", ct);
            Report(code == 0
                ? "ตั้งสำรองข้อมูลอัตโนมัติแล้ว (Task Scheduler: Welbera\\Backup ตามเวลาที่ตั้งไว้ในฐานข้อมูล — ค่าเริ่มต้นทุกวัน 02:00)"
                : $"ตั้งสำรองข้อมูลอัตโนมัติไม่สำเร็จ (exit {code}) — ดู Welbera.Backup.log");
        }
        catch (Exception ex) { Report($"ตั้งสำรองข้อมูลอัตโนมัติไม่สำเร็จ: {ex.Message}"); }
    }

    // ---------- Admin: เปิดเครือข่าย/firewall ให้เครื่องอื่นต่อ ----------

    public async Task EnableNetworkAsync(CancellationToken ct = default)
    {
        // If the instance is not in the registry, no network step runs.
        string? id = InstanceIdOf(ActiveInstance);
        if (id == null) return;

        // เปิด TCP
        try
        {
            string keyPath = $@"SOFTWARE\Microsoft\Microsoft SQL Server\{id}\MSSQLServer\SuperSocketNetLib\Tcp";
            using var rk = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
            // The TCP setting is changed only when Enabled is explicitly 0. The restart is done
            // only then, because the change applies when the service starts.
            if (rk != null && rk.GetValue("Enabled") is int en && en == 0)
            {
                rk.SetValue("Enabled", 1);
                Report("เปิด TCP ของ SQL Server (restart service)...");
                // /y answers yes to also stopping dependent services. The exit codes of net stop
                // and net start are not checked.
                await RunAsync("net", $"stop \"{ActiveSqlService}\" /y", ct);
                await RunAsync("net", $"start \"{ActiveSqlService}\"", ct);
            }
        }
        catch (Exception ex) { Report($"เปิด TCP ไม่สำเร็จ: {ex.Message}"); }

        // SQL Browser service — ให้เครื่องอื่นหา named instance ได้ (port 1434/udp)
        try
        {
            // sc.exe syntax requires the space after "start=".
            await RunAsync("sc.exe", "config SQLBrowser start= auto", ct);
            await RunAsync("net", "start SQLBrowser", ct);
        }
        catch (Exception ex) { Report($"เปิด SQL Browser ไม่สำเร็จ: {ex.Message}"); }

        // firewall: sqlservr.exe (program rule — ได้ dynamic port โดยไม่ต้อง static) + browser port
        try
        {
            // Each firewall step sits in its own try, as do TCP and Browser above, so a failure is
            // reported and later steps still run.
            using var k = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ActiveSqlService}");
            string? imagePath = k?.GetValue("ImagePath") as string;
            // Takes the quoted executable path from ImagePath, e.g. "\"C:\SQL\Binn\sqlservr.exe\"
            // -sX" → C:\SQL\Binn\sqlservr.exe. An unquoted value without arguments passes through
            // unchanged.
            string? exePath = imagePath?.Split("\" ")[0].Trim('"'); // path แรกของ ImagePath (quoted)
            if (exePath != null)
            {
                // Deleting before adding keeps reruns from stacking duplicate rules with the same
                // name.
                await RunAsync("netsh", "advfirewall firewall delete rule name=\"Welbera SQL Server\"", ct);
                await RunAsync("netsh", $"advfirewall firewall add rule name=\"Welbera SQL Server\" dir=in action=allow program=\"{exePath}\" enable=yes", ct);
            }
            await RunAsync("netsh", "advfirewall firewall delete rule name=\"Welbera SQL Browser\"", ct);
            // The SQL Browser rule opens only UDP 1434, the Browser service's port.
            await RunAsync("netsh", "advfirewall firewall add rule name=\"Welbera SQL Browser\" dir=in action=allow protocol=UDP localport=1434 enable=yes", ct);
            Report("ตั้ง firewall แล้ว");
        }
        catch (Exception ex) { Report($"ตั้ง firewall ไม่สำเร็จ: {ex.Message}"); }
    }

    /// <summary>
    /// Returns the bytes after a leading EF BB BF, or the whole array when there is no BOM.
    /// </summary>
    private static ReadOnlySpan<byte> StripBom(byte[] b) =>
        b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? b.AsSpan(3) : b;

    // ---------- อัปเดต ----------

    private sealed class VersionJson
    {
        /// <summary>
        /// The lowercase names match the JSON keys, since default deserialization is
        /// case-sensitive.
        /// </summary>
        public string version { get; set; } = "";
        public string releaseDate { get; set; } = "";
    }

    /// <summary>เทียบ releaseDate ของ welbera_version.json ในเครื่องกับบนเซิร์ฟเวอร์</summary>
    public async Task<bool> IsUpdateAvailableAsync(string targetDir, CancellationToken ct = default)
    {
        try
        {
            string localPath = Path.Combine(targetDir, "welbera_version.json");
            // With no local version file, no update is reported.
            if (!File.Exists(localPath)) return false;
            var local = JsonSerializer.Deserialize<VersionJson>(StripBom(File.ReadAllBytes(localPath)));

            using var lcts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The remote fetch gives up after 15 seconds.
            lcts.CancelAfter(TimeSpan.FromSeconds(15));
            var remote = JsonSerializer.Deserialize<VersionJson>(StripBom(await Http.GetByteArrayAsync(BaseUrl + "welbera_version.json", lcts.Token)));

            // releaseDate is compared as text character by character, which orders dates correctly
            // only for a fixed-width year-month-day format. A JSON null on either side, and any
            // error, also give false, and version is not consulted.
            return local != null && remote != null && string.CompareOrdinal(remote.releaseDate, local.releaseDate) > 0;
        }
        catch { return false; }
    }
}
