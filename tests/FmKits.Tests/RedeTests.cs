/*
 * Tests the download and update services against files served locally by IniciarCatalogoAsync from
 * a temporary folder. DownloadServiceTests gathers each kit's result through the per-kit callback,
 * keyed by file name. It checks placement, backup of a replaced file, retries on a hash mismatch
 * and refusal of a plain http URL. AtualizacaoServiceTests rewrites latest.json before each check
 * to test which versions are offered and when an update may be installed. AssinaturaService is
 * also checked directly with a fresh P-256 key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorbeNo.Models;
using DorbeNo.Services;
using static FmKits.Tests.Comum;

namespace FmKits.Tests;

public class DownloadServiceTests
{
    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 text, which is the form stored in Kit.Hash.
    /// </summary>
    private static string Sha(string conteudo) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(conteudo)));

    private static async Task<Dictionary<string, ResultadoDownload>> Baixar(string pasta, params Kit[] kits)
    {
        var resultados = new Dictionary<string, ResultadoDownload>();
        // The callback fires once per kit, so the dictionary ends with one result per file name.
        // The return value tells whether the batch was cancelled, which must never happen here.
        var cancelado = await new DownloadService().BaixarVariosAsync(kits, pasta, (kit, r) => resultados[kit.NomeArquivo] = r, null, CancellationToken.None);
        Assert.False(cancelado);
        return resultados;
    }

    [Fact]
    public async Task BaixarVarios_PoeOsKitsNoLugar_EOArquivoDiferenteVaiParaReplaced()
    {
        using var t = new PastaTemp();
        Escrever(t["cdn/1_home_3d.png"], "camisa 1");
        Escrever(t["cdn/1_away_3d.png"], "camisa 2");
        var (app, porta) = await IniciarCatalogoAsync(t["cdn"]);
        await using var _ = app;
        var kits = t["Kits"];
        Kit Kit(string nome, string conteudo) =>
            new() { PastaDestino = "3D", NomeArquivo = nome, Hash = Sha(conteudo), Url = $"https://127.0.0.1:{porta}/{nome}" };
        var casa = Kit("1_home_3d.png", "camisa 1");
        var fora = Kit("1_away_3d.png", "camisa 2");
        // Puts different content where the away kit resolves, so the download has to replace it.
        // The old content must then show up under Leftovers/Replaced with the same path relative
        // to kits.
        var destinoFora = CaminhoKitHelper.Resolver(kits, fora)!;
        Escrever(destinoFora, "versao antiga");

        var resultados = await Baixar(kits, casa, fora);

        Assert.True(resultados["1_home_3d.png"].Sucesso, resultados["1_home_3d.png"].Erro);
        Assert.True(resultados["1_away_3d.png"].Sucesso, resultados["1_away_3d.png"].Erro);
        Assert.Equal("camisa 1", File.ReadAllText(CaminhoKitHelper.Resolver(kits, casa)!));
        Assert.Equal("camisa 2", File.ReadAllText(destinoFora));
        var guardado = Path.Combine(kits, "Leftovers", "Replaced", Path.GetRelativePath(kits, destinoFora));
        Assert.Equal("versao antiga", File.ReadAllText(guardado));
    }

    [Fact]
    public async Task BaixarVarios_HashErradoFalhaDepoisDeTresTentativas_EUrlSemHttpsFalhaDeCara()
    {
        using var t = new PastaTemp();
        Escrever(t["cdn/2_home_3d.png"], "corrompido");
        var (app, porta) = await IniciarCatalogoAsync(t["cdn"]);
        await using var _ = app;
        var kits = t["Kits"];
        // The served bytes "corrompido" never match the hash of "original", so every attempt fails
        // verification and the error must mention 3 attempts.
        var hashErrado = new Kit { PastaDestino = "3D", NomeArquivo = "2_home_3d.png", Hash = Sha("original"), Url = $"https://127.0.0.1:{porta}/2_home_3d.png" };
        // This URL uses http, and its error must not mention attempts, which shows it is refused
        // without retrying.
        var semHttps = new Kit { PastaDestino = "3D", NomeArquivo = "2_away_3d.png", Hash = Sha("corrompido"), Url = $"http://127.0.0.1:{porta + 1}/2_home_3d.png" };

        var resultados = await Baixar(kits, hashErrado, semHttps);

        Assert.False(resultados["2_home_3d.png"].Sucesso);
        Assert.Contains("after 3 attempts", resultados["2_home_3d.png"].Erro);
        Assert.False(resultados["2_away_3d.png"].Sucesso);
        Assert.DoesNotContain("attempts", resultados["2_away_3d.png"].Erro);
        // Neither failed kit may leave a file at its destination.
        Assert.False(File.Exists(CaminhoKitHelper.Resolver(kits, hashErrado)));
        Assert.False(File.Exists(CaminhoKitHelper.Resolver(kits, semHttps)));
    }
}

public class AtualizacaoServiceTests
{
    /// <summary>
    /// Fixed 64-character hex digest, used as sha256 in latest.json and inside the signed text.
    /// </summary>
    private const string Sha256 = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public async Task VerificarAsync_SoDevolveVersaoNova_ESemAssinaturaValidaNaoInstala()
    {
        using var t = new PastaTemp();
        Directory.CreateDirectory(t["site"]);
        var (app, porta) = await IniciarCatalogoAsync(t["site"]);
        await using var _ = app;
        var baseLocal = $"http://127.0.0.1:{porta + 1}/";
        using var variavel = new Variavel("DORBENO_UPDATE_BASE", baseLocal);
        using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // Each call rewrites latest.json, so every check sees its own version and signature.
        Task<AtualizacaoService.InfoAtualizacao?> Verificar(string versao, string assinatura)
        {
            File.WriteAllText(t["site/latest.json"], JsonSerializer.Serialize(new
            {
                versao, url = $"{baseLocal}v{versao}/DorbeNo.exe", sha256 = Sha256, tamanho_bytes = 10, assinatura,
            }));
            return AtualizacaoService.VerificarAsync();
        }

        // A newer version with no signature is still reported, but PodeInstalar is false.
        var semAssinatura = await Verificar("9.0.0", "");
        Assert.NotNull(semAssinatura);
        Assert.False(semAssinatura.PodeInstalar);

        // assinada direito, mas com uma chave que nao e a do app
        var assinatura = Convert.ToBase64String(chave.SignData(Encoding.UTF8.GetBytes($"DorbeNo|9.0.0|{Sha256}"),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // The signed text is the app name, the version and the sha256 joined by "|". A signature
        // that does not verify makes the check return null, which is stricter than the unsigned
        // case.
        Assert.Null(await Verificar("9.0.0", assinatura));

        // The current version and an older one both give null, so only a strictly newer version is
        // returned.
        Assert.Null(await Verificar(AtualizacaoService.TextoVersaoAtual, ""));
        Assert.Null(await Verificar("0.9.0", ""));
    }

    [Fact]
    public void AssinaturaService_AceitaAChaveDadaERecusaTextoMudado()
    {
        using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publica = Convert.ToBase64String(chave.ExportSubjectPublicKeyInfo());
        var dados = Encoding.UTF8.GetBytes("DorbeNo|2.0.0|abc");
        // The IEEE P1363 format gives the fixed-length r‖s form of the signature, which is the
        // form Verificar is given here.
        var assinatura = Convert.ToBase64String(chave.SignData(dados, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

        // The same signature passes with the matching public key and fails once one character of
        // the data changes. Without the key list, the test key is not accepted at all.
        Assert.True(AssinaturaService.Verificar(dados, assinatura, [publica]));
        Assert.False(AssinaturaService.Verificar(Encoding.UTF8.GetBytes("DorbeNo|2.0.1|abc"), assinatura, [publica]));
        Assert.False(AssinaturaService.Verificar(dados, assinatura));
    }
}
