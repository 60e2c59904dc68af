/*
 * Keeps a set of game files in line with a signed manifest from the server, then reports their
 * hashes back for a server check. CheckRepairAndVerifyAsync drives the whole flow. It downloads
 * the manifest, checks its RSA signature and compares each listed file by size and SHA-256. Any
 * file that differs is downloaded again, and finally every path and hash is posted to the server,
 * whose reply is returned. A per-instance hash cache keyed by relative path lasts across calls
 * while the manifest version and issue time stay the same; the check loop fills it and
 * SendVerifyAsync reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

public sealed class CriticalFileGuard
{
    /// <summary>
    /// Used for all three endpoints; this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Stored without a trailing slash, so each endpoint path can be appended as "/Launcher/...".
    /// </summary>
    private readonly string _baseUrl;
    private readonly string _gameRoot;

    /// <summary>
    /// Public key in .NET XML form; with only modulus and exponent it can verify the manifest
    /// signature but cannot sign.
    /// </summary>
    private const string PublicKeyXml =
        "<RSAKeyValue><Modulus>wALICKXja6bM7Cc3qGGyeCr/vHnaJfXozCUlTx0AJcuNEJivBdHc5mKe31Lzf9ER9lSMbYnzb79NcgAEBSUigfNgVHfrUP7Ma8/LUM4HF/zVpr6pzdM6Xij/tAkr35peKQBUD3H3Kf+KbH9Otr18JjF8Eg7od2O5Brwqacuhk1oghRsa/BC1nAgqYkju7Zt1QknldDvmbfswDMnZBd6sgY+D7m8OkYe1Ov6E3sK9SX8czmnIe4qy53rftcwFcNjAQ4tijtXbBCeYOrssd8sjMp3LKD/eSlCzOsy2mK/7oEhOvDAInkI/ZJaJMlbpnW18wcpZ4kwFSildRWsfuRHePQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// Last known SHA-256 per normalized relative path, keyed case-insensitively like Windows
    /// paths.
    /// </summary>
    private readonly Dictionary<string, string> _cachedShaByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths already checked in the current call; since it is cleared at the start of each call, it
    /// only skips a path listed twice in one manifest.
    /// </summary>
    private readonly HashSet<string> _verifiedFilesThisSession = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Version and issue ticks of the last accepted manifest, compared with the next download to
    /// decide whether cached hashes still hold.
    /// </summary>
    private string _lastManifestVersion = "";
    private long _lastManifestTicks = 0;

    public CriticalFileGuard(HttpClient http, string baseUrl, string gameRoot)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
        _gameRoot = gameRoot;
    }

    /// <summary>
    /// The signature is checked before any file is touched, and repair finishes before hashes are
    /// sent. Throws on a bad signature, on a file still wrong after restore, or on a failed
    /// request.
    /// </summary>
    public async Task<VerifyResult> CheckRepairAndVerifyAsync(string login, string token)
    {
        var manifestResp = await DownloadManifestAsync();
        // The signature covers this re-serialized JSON, not the downloaded text, so the server
        // must sign exactly the bytes that System.Text.Json's default serialization yields here.
        var manifestJson = JsonSerializer.Serialize(manifestResp.manifest);
        bool signOk = VerifyManifestSignature(manifestJson, manifestResp.signature);
        if (!signOk) throw new Exception("Подпись манифеста недействительна.");

        // A different version or issue time means cached hashes no longer apply.
        if (!string.Equals(_lastManifestVersion, manifestResp.manifest.version, StringComparison.OrdinalIgnoreCase)
            || _lastManifestTicks != manifestResp.manifest.issuedUtcTicks)
        {
            _cachedShaByPath.Clear();
            // The ?? "" keeps the field non-null if the JSON carried a null version.
            _lastManifestVersion = manifestResp.manifest.version ?? "";
            _lastManifestTicks = manifestResp.manifest.issuedUtcTicks;
        }

        // A file may change after an earlier check, so every call checks each file again.
        _verifiedFilesThisSession.Clear();
        foreach (var mf in manifestResp.manifest.files)
        {
            // Turns forward slashes into backslashes and drops leading ones, e.g. "/data/x.pak"
            // becomes "data\x.pak". This gives one cache key per file, and Path.Combine would
            // discard _gameRoot for a rooted path.
            string relNorm = NormalizeRel(mf.path);
            string localFull = Path.Combine(_gameRoot, relNorm);

            if (_verifiedFilesThisSession.Contains(relNorm)) continue;

            // A missing file, a wrong size or a wrong hash all lead to a restore. The second check
            // makes a bad download fail the whole call instead of passing.
            if (!IsFileExact(localFull, mf.size, mf.sha256))
            {
                await RestoreFileAsync(mf.path, localFull);
                if (!IsFileExact(localFull, mf.size, mf.sha256))
                    throw new Exception("Не удалось восстановить критичный файл: " + mf.path);
            }

            _verifiedFilesThisSession.Add(relNorm);
            // The manifest hash now equals the file's own, so SendVerifyAsync need not read the
            // file again.
            _cachedShaByPath[relNorm] = mf.sha256;
        }

        // Passes the manifest's full list, so a path listed twice is also reported twice.
        return await SendVerifyAsync(login, token, manifestResp.manifest.files);
    }

    private async Task<ManifestResponse> DownloadManifestAsync()
    {
        // GetStringAsync throws on a non-success status; a null body or ok false throws below.
        var json = await _http.GetStringAsync(_baseUrl + "/Launcher/Manifest/");
        var resp = JsonSerializer.Deserialize<ManifestResponse>(json);
        if (resp == null || !resp.ok) throw new Exception("Manifest response invalid.");
        return resp;
    }

    private async Task RestoreFileAsync(string relPath, string targetFullPath)
    {
        // The path is sent as written in the manifest, escaped as a single query value.
        string url = _baseUrl + "/Launcher/File/?path=" + Uri.EscapeDataString(relPath);
        var bytes = await _http.GetByteArrayAsync(url);

        string dir = Path.GetDirectoryName(targetFullPath);
        // Throws rather than write when the target path has no directory part.
        if (string.IsNullOrWhiteSpace(dir)) throw new Exception("Invalid target dir for " + targetFullPath);
        Directory.CreateDirectory(dir);

        // Writing to a ".tmp" sibling first means a failed write leaves at most that file. The old
        // file is deleted first because File.Move without overwrite fails when the target exists.
        string tmp = targetFullPath + ".tmp";
        await File.WriteAllBytesAsync(tmp, bytes);
        if (File.Exists(targetFullPath)) File.Delete(targetFullPath);
        File.Move(tmp, targetFullPath);
    }

    /// <summary>
    /// Builds a form with login, token, fileCount and indexed pathN/shaN pairs; two files give
    /// path0, sha0, path1 and sha1. A hash comes from the cache when present and non-blank,
    /// otherwise from reading the local file.
    /// </summary>
    private async Task<VerifyResult> SendVerifyAsync(string login, string token, List<ManifestFile> files)
    {
        var dict = new Dictionary<string, string>
        {
            ["login"] = login,
            ["token"] = token,
            ["fileCount"] = files.Count.ToString()
        };

        for (int i = 0; i < files.Count; i++)
        {
            string relNorm = NormalizeRel(files[i].path);
            string localFull = Path.Combine(_gameRoot, relNorm);
            string sha;
            if (_cachedShaByPath.TryGetValue(relNorm, out var cachedSha) && !string.IsNullOrWhiteSpace(cachedSha))
                sha = cachedSha;
            else
            {
                sha = ComputeSha256(localFull);
                _cachedShaByPath[relNorm] = sha;
            }

            // Paths go out with forward slashes, not in the normalized local form.
            dict["path" + i] = files[i].path.Replace("\\", "/");
            dict["sha" + i] = sha;
        }

        using var content = new FormUrlEncodedContent(dict);
        using var resp = await _http.PostAsync(_baseUrl + "/Launcher/VerifyFiles/", content);
        string text = await resp.Content.ReadAsStringAsync();
        // The body goes into the exception text so the server's error message reaches the caller.
        if (!resp.IsSuccessStatusCode) throw new Exception("VerifyFiles failed: " + text);

        // A 2xx reply still fails unless it parses with ok true; the seal is returned as received.
        var result = JsonSerializer.Deserialize<VerifyResult>(text);
        if (result == null || !result.ok) throw new Exception("VerifyFiles invalid response.");
        return result;
    }

    /// <summary>
    /// Verifies a PKCS#1 v1.5 signature over the SHA-256 of the UTF-8 JSON; the key from
    /// FromXmlString replaces the one sized in the constructor. Malformed base64 makes
    /// Convert.FromBase64String throw instead of returning false.
    /// </summary>
    private static bool VerifyManifestSignature(string manifestJson, string signatureBase64)
    {
        using var rsa = new RSACryptoServiceProvider(2048);
        rsa.FromXmlString(PublicKeyXml);
        var data = Encoding.UTF8.GetBytes(manifestJson);
        var sig = Convert.FromBase64String(signatureBase64);
        return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig);
    }

    /// <summary>
    /// Size is compared first, so a file of the wrong length is never hashed; hex case is ignored,
    /// so an upper-case manifest digest still matches.
    /// </summary>
    private static bool IsFileExact(string fullPath, long expectedSize, string expectedSha256)
    {
        if (!File.Exists(fullPath)) return false;
        var fi = new FileInfo(fullPath);
        if (fi.Length != expectedSize) return false;
        var sha = ComputeSha256(fullPath);
        return sha.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null becomes empty, and only leading separators are removed: "//a/b" gives "a\b".
    /// </summary>
    private static string NormalizeRel(string rel) => (rel ?? "").Replace("/", "\\").TrimStart('\\');

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lower-case hex characters, two per byte.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(fs);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Lower-case property names match the JSON keys, since System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    public sealed class ManifestResponse
    {
        public bool ok { get; set; }
        public ManifestData manifest { get; set; } = new();
        public string signature { get; set; } = "";
    }
    public sealed class ManifestData
    {
        public long issuedUtcTicks { get; set; }
        public string build { get; set; } = "";
        public string version { get; set; } = "";
        public List<ManifestFile> files { get; set; } = new();
    }
    public sealed class ManifestFile
    {
        public long size { get; set; }
        public string path { get; set; } = "";
        public string sha256 { get; set; } = "";
    }
    public sealed class VerifyResult
    {
        public bool ok { get; set; }
        public string seal { get; set; } = "";
    }
}
