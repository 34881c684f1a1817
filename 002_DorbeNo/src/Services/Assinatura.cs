/*
 * Checks for, verifies and applies self-updates. VerificarAsync fetches latest.json and compares
 * versions; MotivoNaoInstalar checks the hash format, URL prefix, scheme and size, then has
 * AssinaturaService verify an ECDSA signature over "name|version|sha256". BaixarAsync streams the
 * exe into a .download file, checking size and hash; InstalarEReabrir moves the running exe to
 * .old, puts the download in its place and starts it; LimparSobras deletes both leftovers on a
 * later start. Order matters: MotivoNaoInstalar lowercases Sha256 in place, and BaixarAsync
 * compares against that normalized value.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using FmKits.Localizacao;

namespace DorbeNo.Services;

/// <summary>
/// Verifies FM Kits Hub update signatures: the site publishes latest.json with an ECDSA P-256
/// signature over "nome|versao|sha256" (made with a private key that is never shipped).
/// The app throws away anything with a bad signature, and only then downloads the exe,
/// which is always checked against the signed SHA-256.
/// </summary>
public static class AssinaturaService
{
    /// <summary>
    /// Uses the public keys built into the program.
    /// </summary>
    public static bool Verificar(byte[] dados, string assinaturaBase64)
        => Verificar(dados, assinaturaBase64, ChavesPublicas);

    // Split out so the tests can sign with a key they made up instead of the real private key
    public static bool Verificar(byte[] dados, string assinaturaBase64, IEnumerable<string> chavesPublicas)
    {
        byte[] assinatura;
        // Surrounding whitespace is tolerated; text that isn't base64 yields false instead of an
        // exception.
        try { assinatura = Convert.FromBase64String(assinaturaBase64.Trim()); }
        catch (FormatException) { return false; }

        // Any one matching key accepts the data; an empty key list always yields false.
        foreach (string chaveTxt in chavesPublicas)
        {
            try
            {
                using ECDsa ecdsa = ECDsa.Create();
                // Each key is base64 DER SubjectPublicKeyInfo; a malformed key throws, is caught
                // below, and the next key is tried.
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(chaveTxt), out _);
                // P1363 expects the raw r||s form (64 bytes for P-256), not DER; VerifyData hashes
                // dados with SHA-256 itself.
                if (ecdsa.VerifyData(dados, assinatura, HashAlgorithmName.SHA256,
                                     DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        }
        return false;
    }

    // Public keys baked into the build. To rotate a key: add the new one, ship it at
    // least one update cycle BEFORE signing releases with it, then remove the old one.
    static readonly string[] ChavesPublicas =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqZOJEPVDSjdi7ISXl/XesW78Y/LSVbK4n1b6Ak8Dhdc9Ob+QMSG1GBTWu4i60g+Nd2xGYAuGjqs4r57acIN6ew==",
    ];
}

/// <summary>
/// Checks the download server for a new version and applies it. The release is a normal exe:
/// download it, verify, swap it with the running one and reopen it.
///
/// Release notes come in the "notas" field of latest.json and are kept once the download
/// checks out.
/// </summary>
public static class AtualizacaoService
{
    /// <summary>
    /// Filled by field name from latest.json; absent fields keep their defaults (empty strings,
    /// zero size).
    /// </summary>
    public class InfoAtualizacao
    {
        [System.Text.Json.Serialization.JsonPropertyName("versao")]
        public string Versao { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("url")]
        public string Url { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";

        // Release notes for this version
        [System.Text.Json.Serialization.JsonPropertyName("notas")]
        public string Notas { get; set; } = "";

        /// <summary>
        /// Serves both as the download's exact expected length and as the progress denominator.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("tamanho_bytes")]
        public long TamanhoBytes { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("assinatura")]
        public string Assinatura { get; set; } = "";

        /// <summary>True when the signature checks out and the download will be accepted.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool PodeInstalar { get; set; }
    }

    const string NomeAssinatura = "DorbeNo";
    const string BaseProducao = "https://download.updates.example/";
    /// <summary>
    /// 200 MiB, that is 209,715,200 bytes.
    /// </summary>
    const long TamanhoMaximoBytes = 200L * 1024 * 1024; // above this it's not ours

    /// <summary>
    /// Only lowercase hex matches, which is why Sha256 is lowercased before the test.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex ShaRegex =
        new("^[0-9a-f]{64}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The endpoint to check and download from. Normally the production server, but the
    /// DORBENO_UPDATE_BASE environment variable points it elsewhere: how to test the
    /// whole update flow against a local server before publishing anything. Anything that
    /// isn't http://127.0.0.1 is ignored.
    /// </summary>
    static string Base
    {
        get
        {
            // Read on every access, so the override takes effect without restarting.
            string? sobrescrita = Environment.GetEnvironmentVariable("DORBENO_UPDATE_BASE");
            if (!string.IsNullOrWhiteSpace(sobrescrita) && sobrescrita.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                return sobrescrita.EndsWith('/') ? sobrescrita : sobrescrita + "/";
            return BaseProducao;
        }
    }

    /// <summary>
    /// Version.Build is -1 when the assembly sets only two parts, so Math.Max turns 1.4 into 1.4.0;
    /// the revision part is dropped from comparisons.
    /// </summary>
    public static Version VersaoAtual { get; } = Assembly.GetExecutingAssembly().GetName().Version is { } v
        ? new(v.Major, v.Minor, Math.Max(0, v.Build))
        : new(1, 0, 0);

    /// <summary>
    /// Three parts, e.g. "1.4.0".
    /// </summary>
    public static string TextoVersaoAtual => VersaoAtual.ToString(3);

    /// <summary>True only for the single-file published exe (empty assembly Location), the only build that can swap itself.</summary>
    public static bool PodeSeAtualizar =>
        string.IsNullOrEmpty(typeof(AtualizacaoService).Assembly.Location) && Environment.ProcessPath is not null;

    // =================================================================
    // CHECK FOR UPDATES
    // =================================================================

    /// <summary>
    /// Checks for a new version. Returns null when there is none, when the check fails,
    /// or when its signature doesn't check out.
    /// </summary>
    public static async Task<InfoAtualizacao?> VerificarAsync(CancellationToken ct = default)
    {
        try
        {
            using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The ten seconds cover both the request and reading the body; cancelling the caller's
            // token also stops it.
            limite.CancelAfter(TimeSpan.FromSeconds(10));

            using HttpResponseMessage resp = await HttpCliente.Instance.GetAsync(Base + "latest.json", limite.Token);
            if (!resp.IsSuccessStatusCode) return null;

            string txt = await resp.Content.ReadAsStringAsync(limite.Token);
            // Malformed JSON throws JsonException, caught below; the literal "null" gives a null
            // object, handled on the next line.
            InfoAtualizacao? info = System.Text.Json.JsonSerializer.Deserialize<InfoAtualizacao>(txt);

            // A manifest "1.4.1" against a current 1.4.0 passes; an equal or lower version ends
            // the check. The revision is dropped as in VersaoAtual, so "1.4.0.0" equals 1.4.0.
            if (info is null || !Version.TryParse(info.Versao, out Version? versaoSite)) return null;
            if (new Version(versaoSite.Major, versaoSite.Minor, Math.Max(0, versaoSite.Build)) <= VersaoAtual) return null;

            // A signed manifest that doesn't check out is ignored as a whole. One with no
            // signature at all is still returned, but PodeInstalar stays false.
            string? motivo = MotivoNaoInstalar(info);
            // Set before the decision so the returned manifest always reports whether it may be
            // installed.
            info.PodeInstalar = motivo is null;
            // Three outcomes: fully valid is returned installable, unsigned is returned with
            // PodeInstalar false, and signed but failing is logged and discarded.
            if (motivo is not null && info.Assinatura.Length > 0)
            {
                LogService.Registrar($"Update {info.Versao} ignored: {motivo}");
                return null;
            }
            return info;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                     or System.Text.Json.JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks the manifest signature. Null when legit, otherwise the reason in short.
    /// </summary>
    private static string? MotivoNaoInstalar(InfoAtualizacao info)
    {
        // "not signed" is the only reason that still lets VerificarAsync return the manifest.
        if (info.Assinatura.Length == 0) return "not signed";
        // The assignment normalizes Sha256 on the object itself, e.g. " ABC…  " becomes "abc…", so
        // the signed text and BaixarAsync's comparison use the lowercase form.
        if (!ShaRegex.IsMatch(info.Sha256 = info.Sha256.Trim().ToLowerInvariant())) return "invalid sha256";

        Uri? url = Uri.TryCreate(info.Url, UriKind.Absolute, out Uri? u) ? u : null;
        // Can only point to my server and, when it's remote, over HTTPS; the size check
        // avoids filling the PC if something funny ever gets published.
        if (url is null || !info.Url.StartsWith(Base + "v", StringComparison.Ordinal)) return "unexpected url";
        // Plain HTTP is accepted only when Base is the loopback override.
        if (url.Scheme != Uri.UriSchemeHttps && !Base.StartsWith("http://127.0.0.1", StringComparison.Ordinal)) return "not https";
        // Accepted sizes run from 1 byte to 200 MiB inclusive.
        if (info.TamanhoBytes <= 0 || info.TamanhoBytes > TamanhoMaximoBytes) return "unexpected size";

        // E.g. "DorbeNo|1.5.0|<64 lowercase hex>"; Versao is signed exactly as it appears in the
        // manifest.
        string assinado = $"{NomeAssinatura}|{info.Versao}|{info.Sha256}";
        if (!AssinaturaService.Verificar(System.Text.Encoding.UTF8.GetBytes(assinado), info.Assinatura))
            return "signature does not match";

        return null;
    }

    /// <summary>
    /// The null-forgiving operator assumes a process path; PodeSeAtualizar and LimparSobras check
    /// for it.
    /// </summary>
    static string CaminhoExe => Environment.ProcessPath!;

    /// <summary>
    /// Both sit beside the exe, e.g. "App.exe.download" and "App.exe.old".
    /// </summary>
    static string CaminhoTemporario => CaminhoExe + ".download";
    static string CaminhoAntigo => CaminhoExe + ".old";

    /// <summary>
    /// Downloads the new exe, verifying SHA-256 and size. Everything goes to a .download file;
    /// the running exe isn't touched yet.
    /// </summary>
    public static async Task BaixarAsync(InfoAtualizacao info, IProgress<double> progresso, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage resp = await HttpCliente.Instance.GetAsync(info.Url,
                HttpCompletionOption.ResponseHeadersRead, ct);
            // ResponseHeadersRead returns after the headers, so the body below is streamed, not
            // buffered in memory.
            resp.EnsureSuccessStatusCode();

            await using Stream origem = await resp.Content.ReadAsStreamAsync(ct);
            // FileMode.Create overwrites any leftover partial download.
            await using FileStream destino = new(CaminhoTemporario, FileMode.Create, FileAccess.Write, FileShare.None);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            byte[] buffer = new byte[128 * 1024];
            long total = 0;
            int lido;
            while ((lido = await origem.ReadAsync(buffer, ct)) > 0)
            {
                total += lido;
                // Checked before the chunk is hashed or written, so the file never grows past the
                // declared size.
                if (total > info.TamanhoBytes) throw new InvalidDataException("The download is bigger than expected.");
                hash.AppendData(buffer, 0, lido);
                await destino.WriteAsync(buffer.AsMemory(0, lido), ct);
                // A fraction from 0 to 1; 64 MiB received of 128 MiB reports 0.5.
                progresso.Report((double)total / info.TamanhoBytes);
            }

            string hashLocal = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // A short download fails on size, and a same-size corrupt one fails on hash.
            if (total != info.TamanhoBytes || hashLocal != info.Sha256)
                throw new InvalidDataException("The downloaded file doesn't match the published checksum.");

            // Notes are stored only once the file has passed both checks.
            Novidades.Guardar(info.Versao, info.Notas);
        }
        catch
        {
            // Any failure, cancellation included, deletes the partial file; the bare throw keeps
            // the original exception for the caller.
            TentarApagar(CaminhoTemporario);
            throw;
        }
    }

    /// <summary>
    /// Swaps the files (.old keeps the current one) and reopens the app with --atualizado,
    /// which confirms the new version actually starts.
    /// </summary>
    public static void InstalarEReabrir()
    {
        string exe = CaminhoExe;
        // File.Move without overwrite throws when the destination exists, so a stale .old is
        // cleared first.
        TentarApagar(CaminhoAntigo);

        // On Windows a running exe can be renamed but not overwritten, so it is moved aside before
        // the new one takes its name.
        File.Move(exe, CaminhoAntigo);
        try
        {
            File.Move(CaminhoTemporario, exe);
        }
        catch
        {
            // Moves the previous exe back under its own name before rethrowing.
            File.Move(CaminhoAntigo, exe); // put the old version back in place
            throw;
        }

        // Starts the new exe; this method does not exit the current process.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--atualizado")
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)
        });
    }

    /// <summary>
    /// Leftovers from the previous update (the old exe and downloads gone wrong). The .old
    /// may still be locked for a moment, so it is retried a few times; if it stays busy,
    /// it is tried again next time.
    /// </summary>
    public static void LimparSobras()
    {
        // With no process path there is nothing to locate, so cleanup is skipped.
        if (Environment.ProcessPath is null) return;
        TentarApagar(CaminhoTemporario);
        // Up to ten tries 300 ms apart, about three seconds at worst; a file still locked is left
        // for the next start.
        for (int i = 0; i < 10 && File.Exists(CaminhoAntigo); i++)
        {
            if (TentarApagar(CaminhoAntigo)) break;
            Thread.Sleep(300);
        }
    }

    private static bool TentarApagar(string caminho)
    {
        // A missing file counts as success; only I/O and permission errors return false.
        try { if (File.Exists(caminho)) File.Delete(caminho); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
