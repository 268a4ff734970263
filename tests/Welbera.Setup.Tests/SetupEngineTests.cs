/*
 * Tests SetupEngine against a local HttpListener that serves files from a temp folder on a free
 * loopback port. xUnit creates a new class instance for each test, so every test gets fresh served
 * and target folders plus its own listener, and Dispose removes them. The tests cover the
 * connection.json round trip and decryption of encrypted values, downloads by name and by full
 * URL, zip extraction over existing files, parsing of the version file, update detection and
 * instance naming.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Welbera.Setup.Tests;

/// <summary>งานของ SetupEngine ที่รันบน Linux ได้ — เซิร์ฟเวอร์ดาวน์โหลดคือ HttpListener บน 127.0.0.1</summary>
public sealed class SetupEngineTests : IDisposable
{
    readonly string _served = Directory.CreateTempSubdirectory("welbera-served").FullName;
    readonly string _target = Directory.CreateTempSubdirectory("welbera-target").FullName;
    readonly HttpListener _listener = new();
    readonly string _root;
    readonly SetupEngine _engine;

    public SetupEngineTests()
    {
        // Port 0 makes the OS pick a free port; the probe listener is stopped so HttpListener can
        // bind that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        _listener.Prefixes.Add(_root);
        _listener.Start();
        // Fire-and-forget loop; it ends when Dispose closes the listener and GetContextAsync
        // throws.
        _ = ServeAsync();
        // The server ignores the path, so this segment has no effect on which file is served.
        _engine = new SetupEngine { BaseUrl = _root + "installation/" };
    }

    // ส่งไฟล์ใน _served ตามชื่อท้าย URL; ไม่มีไฟล์ → 404
    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Only the unescaped last path segment is used, so /other/welbera%20test%202.bin maps
            // to "welbera test 2.bin".
            var file = Path.Combine(_served, Uri.UnescapeDataString(Path.GetFileName(ctx.Request.Url!.AbsolutePath)));
            if (File.Exists(file))
            {
                var bytes = File.ReadAllBytes(file);
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_served, true);
        Directory.Delete(_target, true);
    }

    sealed class LastProgress : IProgress<double>
    {
        /// <summary>
        /// Holds the latest fraction reported; the download test expects exactly 1 at the end.
        /// </summary>
        public double Last;
        public void Report(double value) => Last = value;
    }

    // แบบเดียวกับที่ Unprotect อ่าน: "enc:" + base64(IV 16 ไบต์ + AES-CBC), key = SHA-256 ของข้อความ key
    static string Encrypt(string text, string keyText)
    {
        using var aes = Aes.Create();
        // SHA-256 of the UTF-8 key text gives a 32-byte AES-256 key.
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(keyText));
        var iv = new byte[16];
        // The IV bytes are placed in front of the ciphertext, and the prefix marks the value as
        // encrypted.
        return "enc:" + Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv)]);
    }

    [Fact]
    public void ConnectionJson_WrittenThenReadBack()
    {
        var c = new SetupEngine.BranchConnection(@"SHOP-PC\SQL2022EXPRESS", "Welbera", "cashier", "รหัสผ่านสาขา#1");
        _engine.WriteConnectionJson(_target, c, 205);

        // Record equality compares the connection fields and the branch id 205.
        Assert.Equal(new SetupEngine.ExistingConnection(c, 205), SetupEngine.ReadExistingConnection(_target));
        // A folder with no connection.json reads as null.
        Assert.Null(SetupEngine.ReadExistingConnection(Path.Combine(_target, "none")));
    }

    [Fact]
    public void ConnectionJson_EncValuesDecryptOrReadEmpty()
    {
        // The user name is encrypted with one key and the password with a different one, so only
        // the user decrypts; the wrongly keyed password reads as an empty string rather than
        // throwing.
        File.WriteAllText(Path.Combine(_target, "connection.json"), $$"""
            {"DataSource":"SHOP-PC","InitialCatalog":"Welbera","BrnId":205,
             "UserId":"{{Encrypt("cashier", "CHANGE_ME_CONNECTION_CONFIG_KEY")}}",
             "Password":"{{Encrypt("รหัสผ่าน", "another key")}}"}
            """);

        var read = SetupEngine.ReadExistingConnection(_target)!;
        Assert.Equal("cashier", read.Connection.User);
        Assert.Equal("", read.Connection.Password);
    }

    [Fact]
    public async Task DownloadAsync_ByNameAndByUrl_MissingThrows()
    {
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(_served, "welbera-test.bin"), bytes);
        File.WriteAllBytes(Path.Combine(_served, "welbera test 2.bin"), bytes);
        var progress = new LastProgress();

        // A bare name is resolved against BaseUrl, while a full URL is used as given; both are
        // saved to the temp folder under the decoded file name.
        var byName = await _engine.DownloadAsync("welbera-test.bin", progress);
        var byUrl = await _engine.DownloadAsync(_root + "other/welbera%20test%202.bin", null);
        try
        {
            Assert.Equal(Path.Combine(Path.GetTempPath(), "welbera-test.bin"), byName);
            Assert.Equal(Path.Combine(Path.GetTempPath(), "welbera test 2.bin"), byUrl);
            Assert.Equal(bytes, File.ReadAllBytes(byName));
            Assert.Equal(bytes, File.ReadAllBytes(byUrl));
            // After a 300,000-byte download, the last progress report is exactly 1.
            Assert.Equal(1, progress.Last);
        }
        finally { File.Delete(byName); File.Delete(byUrl); }

        // A missing file makes the server answer 404, which surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => _engine.DownloadAsync("missing.bin", null));
    }

    [Fact]
    public async Task InstallAppFilesAsync_ExtractsOverOlderFiles()
    {
        // The zip holds a single entry whose content must replace the older file already in the
        // target.
        using (var zip = ZipFile.Open(Path.Combine(_served, SetupEngine.FileApp), ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("Welbera.exe").Open())) w.Write("new");
        File.WriteAllText(Path.Combine(_target, "Welbera.exe"), "older version");

        await _engine.InstallAppFilesAsync(_target, new LastProgress());

        Assert.Equal("new", File.ReadAllText(Path.Combine(_target, "Welbera.exe")));
    }

    [Fact]
    public async Task RequiredDbVersionAsync_NumberOrString_NoFileIsNull()
    {
        var json = Path.Combine(_served, "welbera_version.json");
        // With no version file on the server, the required version is null.
        Assert.Null(await _engine.RequiredDbVersionAsync());

        File.WriteAllText(json, """{"dbVersion": 3.25}""");
        // A numeric value and a quoted string both parse to the same decimal form.
        Assert.Equal(3.25m, await _engine.RequiredDbVersionAsync());

        File.WriteAllText(json, """{"dbVersion": "3.30"}""");
        Assert.Equal(3.30m, await _engine.RequiredDbVersionAsync());
    }

    [Fact]
    public async Task IsUpdateAvailableAsync_ComparesReleaseDates()
    {
        var local = Path.Combine(_target, "welbera_version.json");
        File.WriteAllText(Path.Combine(_served, "welbera_version.json"), """{"version":"2.1","releaseDate":"2026-12-01"}""");
        // With no local version file, no update is reported.
        Assert.False(await _engine.IsUpdateAvailableAsync(_target));

        // An older local release date reports an update; an equal date does not.
        File.WriteAllText(local, """{"version":"2.0","releaseDate":"2026-11-01"}""");
        Assert.True(await _engine.IsUpdateAvailableAsync(_target));

        File.WriteAllText(local, """{"version":"2.1","releaseDate":"2026-12-01"}""");
        Assert.False(await _engine.IsUpdateAvailableAsync(_target));
    }

    [Fact]
    public void InstanceRule_DefaultInstanceHasNoInstanceSegment()
    {
        var e = new SetupEngine { BaseUrl = _root, ActiveInstance = "MSSQLSERVER" };
        // The default instance uses no instance segment and its service name is MSSQLSERVER; a
        // named instance appends \name and uses MSSQL$ plus the name as its service.
        Assert.Equal(("localhost", Environment.MachineName, "MSSQLSERVER"),
            (e.ActiveDataSource, e.SharedDataSource, e.ActiveSqlService));

        e.ActiveInstance = "SQL2022EXPRESS";
        Assert.Equal((@"localhost\SQL2022EXPRESS", $@"{Environment.MachineName}\SQL2022EXPRESS", "MSSQL$SQL2022EXPRESS"),
            (e.ActiveDataSource, e.SharedDataSource, e.ActiveSqlService));
    }
}
