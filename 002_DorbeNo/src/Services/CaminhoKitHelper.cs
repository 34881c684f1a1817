/*
 * Turns a kit's file name into its destination path under the game's Kits folder, using a club
 * table that DefinirClubes rebuilds from each fetched club list. Resolver reads the team ID and
 * type from the PNG name and checks the type against the kit's allowed folder. It returns a path
 * only when that path stays inside the folder. Until DefinirClubes has run with a non-null list,
 * _pastas holds an empty table and ReorganizarPastas does nothing, so club data must be loaded
 * before reorganising.
 */
using System.IO;
using FmKits.Organizacao;
using DorbeNo.Models;

namespace DorbeNo.Services;

/// <summary>
/// Onde cada kit vai: na pasta certa, achada pelo ID do clube que vem no nome do PNG.
/// As pastas e os nomes seguros sao da <see cref="PastasDosClubes"/>.
/// </summary>
public static class CaminhoKitHelper
{
    public const string NomePastaKits       = "Kits";

    public const string NomePastaSelecoes   = "National Teams";
    public const string NomePastaSemClube   = "Other";

    /// <summary>
    /// Resolver accepts only these exact, case-sensitive destination folders; any other
    /// PastaDestino yields null.
    /// </summary>
    private static readonly string[] PastasPermitidas = ["2D", "3D", "GK"];

    /// <summary>Recarregado sempre que chega uma lista de clubes.</summary>
    private static PastasDosClubes _pastas = new(new Dictionary<string, Clube>());
    /// <summary>
    /// Set only by DefinirClubes, so the initial empty table never counts as loaded.
    /// </summary>
    private static bool            _clubesCarregados;

    public static PastasDosClubes Pastas => _pastas;

    public static void DefinirClubes(ListaClubes? clubes)
    {
        // A null list keeps the previous table, so a failed fetch does not wipe clubs that were
        // already loaded.
        if (clubes is null) return;

        var tabela = new Dictionary<string, Clube>(clubes.Clubes.Count);
        foreach (var (id, info) in clubes.Clubes)
        {
            // Country keys found in PaisesData are swapped for their English name; unknown values
            // are kept as they came.
            var pais = PaisesData.Lista.TryGetValue(info.Pais, out var p) ? p.Nome : info.Pais;
            tabela[id] = new Clube { PaisIngles = pais, Nome = info.Nome, Selecao = info.Selecao };
        }

        // The new PastasDosClubes replaces the old one entirely, so clubs missing from the new
        // list disappear from the table.
        _pastas = new PastasDosClubes(tabela);
        _clubesCarregados = true;
    }

    /// <summary>A subpasta do time, pelo ID dele.</summary>
    public static string? SubpastaDoTime(string timeId) => _pastas.Subpasta(timeId);

    /// <summary>O ID do time no nome do arquivo.</summary>
    public static string? TimeIdDoArquivo(string nomeArquivo) =>
        RegraKit.LerNome(nomeArquivo) is (var timeId, _) ? timeId : null;

    /// <summary>So a pasta do tipo — nao a do time.</summary>
    public static string? PastaDoArquivo(string nomeArquivo) =>
        RegraKit.LerNome(nomeArquivo) is var (_, tipo) ? RegraKit.PastaDoTipo(tipo) : null;

    /// <summary>O nome seguro para pasta.</summary>
    public static string NomeSeguro(string nome, string reserva) => PastasDosClubes.NomeSeguro(nome, reserva);

    /// <summary>
    /// A pasta Kits, seja qual for a pasta escolhida.
    /// </summary>
    public static string PastaKits(string pastaGraphics) => Layout.NormalizarPastaKits(pastaGraphics);

    /// <summary>
    /// A pasta Graphics a partir da pasta dada: se ela for a Kits, devolve a pasta de cima;
    /// senao, devolve a propria pasta.
    /// </summary>
    public static string PastaGraphicsAPartirDoKits(string pastaJogo)
    {
        if (string.IsNullOrWhiteSpace(pastaJogo)) return "";

        // The last path name is compared case-insensitively after trimming trailing separators, so
        // ...\Graphics\Kits and ...\Graphics\Kits\ map to ...\Graphics while any other folder is
        // returned unchanged.
        var semSeparador = pastaJogo.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Path.GetFileName(semSeparador)
                   .Equals(NomePastaKits, StringComparison.OrdinalIgnoreCase)
            ? Directory.GetParent(semSeparador)?.FullName ?? pastaJogo
            : pastaJogo;
    }

    /// <summary>Caminho completo de destino do arquivo → só dentro da pasta permitida do tipo dele.</summary>
    public static string? Resolver(string pastaJogo, Kit kit)
    {
        if (string.IsNullOrEmpty(pastaJogo) || !PastasPermitidas.Contains(kit.PastaDestino, StringComparer.Ordinal))
            return null;

        var nome = kit.NomeArquivo;
        // The name must be a bare file name: anything with a directory part or an invalid
        // file-name character is rejected before it reaches Path.Combine.
        if (string.IsNullOrWhiteSpace(nome) || nome != Path.GetFileName(nome) ||
            nome.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }

        // A pasta sai do ID no nome do PNG, e o tipo lido do nome tem que bater com a pasta
        // de destino do kit.
        if (RegraKit.LerNome(nome) is not var (timeId, tipoLido) || RegraKit.PastaDoTipo(tipoLido) != kit.PastaDestino)
            return null;

        // Both paths go through GetFullPath so that any . or .. segments are resolved before the
        // prefix test below.
        var raiz = Path.GetFullPath(Path.Combine(pastaJogo, kit.PastaDestino));
        var destino = Path.GetFullPath(_pastas.CaminhoCerto(pastaJogo, timeId, tipoLido));

        // Appending the separator to the root stops a sibling such as 2D-old from passing as a
        // child of 2D; the comparison ignores case.
        return destino.StartsWith(Path.TrimEndingDirectorySeparator(raiz) + Path.DirectorySeparatorChar,
                                  StringComparison.OrdinalIgnoreCase)
            ? destino
            : null;
    }

    /// <summary>
    /// Reorganiza o que ja esta em Kits. Sem a lista de clubes, fica parado. Os avisos vao para
    /// <paramref name="avisos"/> e o balanco para o log; devolve o numero de movimentos.
    /// </summary>
    public static int ReorganizarPastas(string pastaJogo, List<string>? avisos = null)
    {
        // Returns 0 without touching disk when the folder is missing or no club list has been
        // loaded, because club folders cannot be chosen without club data.
        if (string.IsNullOrEmpty(pastaJogo) || !Directory.Exists(pastaJogo) || !_clubesCarregados)
            return 0;

        var organizador = new Organizador(pastaJogo, _pastas, null);
        var resultado = organizador.Executar();

        avisos?.AddRange(resultado.Avisos);

        var movimentos = resultado.Diario.Movimentos.Count;
        // Only a run that changed something writes a summary to the log.
        if (resultado.MudouAlgo)
        {
            LogService.Registrar($"Kits folder organized: {resultado.Movidos} moved, " +
                                 $"{resultado.Duplicados} duplicate(s) and {resultado.NaoMapeados} unmapped file(s) to Leftovers, " +
                                 $"{resultado.XmlAposentados} old config.xml retired.");
        }

        return movimentos;
    }
}
