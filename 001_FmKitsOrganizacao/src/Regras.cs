/*
 * Turns kit image names and in-game kit destinations into a (club id, kit type) pair, works out
 * game versions from data folders, executable version strings or paths, and moves files aside
 * during a repair. The version helpers build on each other: BaseDados, then PastaDados, then
 * PastaGraphics, then PastaKits. Sobras.TrazerAlt works in two steps. It first maps each new club
 * folder by (type folder, club id), then walks every alternate folder under the kits folder and
 * moves its files into the matching new folder. The two Guardar methods each move one file into
 * the leftovers area, under a path picked by Layout.CaminhoLivre, before it is overwritten.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FmKits.Organizacao;

/// <summary>Decifra os nomes das imagens e das pastas de kit.</summary>
public static class RegraKit
{
    /// <summary>Os nove tipos de kit: 3D do jogador, 3D do goleiro e 2D.</summary>
    public static readonly string[] TiposArquivo =
    [
        "home_3d", "away_3d", "third_3d",
        "gk_home_3d", "gk_away_3d", "gk_third_3d",
        "home_2d", "away_2d", "third_2d",
    ];

    /// <summary>
    /// Both slash kinds and trailing whitespace are accepted, and the path must end right at the
    /// slot folder. Exactly one of slot3d or slot2d matches, and that tells which family the slot
    /// is in. For example, '.../team/123/kits/away' gives id 123 with slot2d away.
    /// </summary>
    private static readonly Regex Destino = new(
        @"graphics[/\\]pictures[/\\]team[/\\](?<id>\d+)[/\\](?:kit_textures[/\\](?<slot3d>gk_home|gk_away|gk_third|home|away|third)|kits[/\\](?<slot2d>home|away|third))\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>(id, tipo) do nome do arquivo 'id_tipo.png', ou null se não for um kit. O tipo volta em caixa baixa.</summary>
    public static (string Id, string Tipo)? LerNome(string nomeArquivo)
    {
        // The extension check ignores case, so 'x.PNG' passes, while any other extension returns
        // null at once.
        if (!nomeArquivo.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            return null;
        var nome = Path.GetFileNameWithoutExtension(nomeArquivo);
        // Only the first underscore splits id from type, so 'gk_home_3d' stays whole as the type.
        int sep = nome.IndexOf('_');
        // A sep of -1 (no underscore) or 0 (name starts with '_') is rejected, so the id is never
        // empty below.
        if (sep <= 0)
            return null;
        var id = nome.Substring(0, sep);
        var tipo = nome.Substring(sep + 1).ToLowerInvariant();
        // Leading zeros stay in the id. For example, '456_GK_Away_3D.png' gives ("456",
        // "gk_away_3d"), because the type is lower-cased before the list check.
        if (!id.All(char.IsDigit) || !TiposArquivo.Contains(tipo))
            return null;
        return (id, tipo);
    }

    /// <summary>O nome com que o kit entra no jogo: o id do clube + '_tipo.png'.</summary>
    public static string NomeArquivo(string id, string tipo) => $"{id}_{tipo}.png";

    /// <summary>Pasta do tipo: "GK" para goleiro, "2D" para os 2D, o resto é "3D".</summary>
    public static string PastaDoTipo(string tipo) =>
        tipo.StartsWith("gk_", StringComparison.Ordinal) ? "GK" : tipo.EndsWith("_2d", StringComparison.Ordinal) ? "2D" : "3D";

    /// <summary>Onde um kit de cada tipo mora dentro da pasta do clube no jogo – 3D e 2D nunca compartilham slot.</summary>
    public static string DestinoNoJogo(string id, string tipo) => tipo switch
    {
        "home_3d" => $"graphics/pictures/team/{id}/kit_textures/home",
        "away_3d" => $"graphics/pictures/team/{id}/kit_textures/away",
        "third_3d" => $"graphics/pictures/team/{id}/kit_textures/third",
        "gk_home_3d" => $"graphics/pictures/team/{id}/kit_textures/gk_home",
        "gk_away_3d" => $"graphics/pictures/team/{id}/kit_textures/gk_away",
        "gk_third_3d" => $"graphics/pictures/team/{id}/kit_textures/gk_third",
        "home_2d" => $"graphics/pictures/team/{id}/kits/home",
        "away_2d" => $"graphics/pictures/team/{id}/kits/away",
        "third_2d" => $"graphics/pictures/team/{id}/kits/third",
        _ => throw new ArgumentException($"tipo de kit desconhecido: {tipo}"),
    };

    /// <summary>
    /// (id, tipo) de um destino de kit no jogo.
    /// Caminhos que não passam por graphics/pictures/team/{id}/ não são destino de kit e voltam null.
    /// </summary>
    public static (string Id, string Tipo)? LerDestino(string to)
    {
        // The types it builds are the same nine strings as TiposArquivo, so the result round-trips
        // through DestinoNoJogo. For example, '...\team\77\kit_textures\GK_Home' gives ("77",
        // "gk_home_3d").
        var m = Destino.Match(to.Replace('\\', '/'));
        return m.Success ? (m.Groups["id"].Value, (m.Groups["slot2d"].Success ? m.Groups["slot2d"].Value.ToLowerInvariant() + "_2d" : m.Groups["slot3d"].Value.ToLowerInvariant() + "_3d")) : null;
    }
}

/// <summary>Onde ficam os kits numa instalação do FM, e o que separa uma versão da outra.</summary>
public static class VersoesFM
{
    /// <summary>Do mais novo para o mais velho.</summary>
    public static readonly int[] Todas = [27, 26];

    /// <summary>A primeira da lista – a mais nova.</summary>
    public static int MaisNova => Todas[0];

    // "Football Manager 26", "FootballManager26": dois dígitos da versão, sem outro dígito depois.
    private static readonly Regex NaPasta = new(@"Football\s?Manager\s?(\d{2})(?!\d)", RegexOptions.IgnoreCase);

    // "fm26" isolado: nem letra nem dígito antes, nenhum dígito depois.
    private static readonly Regex NaVersaoDoExe = new(@"(?<![a-z0-9])fm(\d{2})(?!\d)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Onde os dados de cada família vivem. No Windows é a pasta de Documentos.
    /// No Mac, "~/Library/Application Support".
    /// </summary>
    public static string BaseDados() => OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    /// <summary>Documents\Sports Interactive\Football Manager {versao}.</summary>
    public static string PastaDados(int versao) =>
        Path.Combine(BaseDados(), "Sports Interactive", $"Football Manager {versao}");

    public static string PastaGraphics(int versao) => Path.Combine(PastaDados(versao), "graphics");

    /// <summary>
    /// Where the kits folder sits inside graphics is left to Layout.PastaKits, the same helper
    /// GuardarXmlAntigo uses.
    /// </summary>
    public static string PastaKits(int versao) => Layout.PastaKits(PastaGraphics(versao));

    /// <summary>As famílias que têm dados.</summary>
    public static List<int> Detectadas() => Todas.Where(v => Directory.Exists(PastaDados(v))).ToList();

    /// <summary>'Football Manager 26' na pasta → 26. Vale a última ocorrência no caminho.</summary>
    public static int? DaPasta(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return null;
        // If a path holds folder names for both 26 and 27, the last one wins and 27 is returned.
        // The lookahead keeps a name ending in '260' from reading as 26.
        var ocorrencias = NaPasta.Matches(caminho);
        // Exactly two digits are captured, so int.Parse cannot fail or overflow here.
        return ocorrencias.Count == 0 ? null : int.Parse(ocorrencias[^1].Groups[1].Value);
    }

    /// <summary>A versão lida do ProductVersion do executável, quando traz "fmNN".</summary>
    public static int? DaVersaoDoExe(string? productVersion)
    {
        if (string.IsNullOrWhiteSpace(productVersion)) return null;
        // The lookbehind rejects 'xfm26' and the lookahead rejects 'fm261'. Only the first
        // isolated match counts, so '1.0-fm27' gives 27.
        var m = NaVersaoDoExe.Match(productVersion);
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }

    /// <summary>De qual família é um processo: pela versão do executável e, sem ela, pelo caminho dele.</summary>
    public static int? DoProcesso(Process p)
    {
        try
        {
            var main = p.MainModule;
            if (main == null) return null;
            // The version text is preferred. The module path is used only when that text has no
            // isolated fm plus two digits.
            return DaVersaoDoExe(main.FileVersionInfo.ProductVersion) ?? DaPasta(main.FileName);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
            or NotSupportedException or UnauthorizedAccessException)
        {
            // acesso negado ao módulo de um processo de outro usuário – não contar o que não se pôde olhar
            return null;
        }
    }

    /// <summary>De qual família é o próprio processo.</summary>
    public static int? DoProcessoAtual()
    {
        // The process handle is disposed once the lookup returns.
        using var atual = Process.GetCurrentProcess();
        return DoProcesso(atual);
    }
}

/// <summary>Guarda como sobra o que o reparo substitui, e leva as pastas alternativas junto do clube.</summary>
public static class Sobras
{
    /// <summary>
    /// Move as pastas alternativas que estão sob a pasta de kits para junto da pasta nova do mesmo clube e tipo.
    /// Devolve quantos arquivos foram movidos.
    /// </summary>
    public static int TrazerAlt(string pastaKits, IEnumerable<string> pastasNovas)
    {
        // Full, trimmed paths keep the Dentro checks and the later equality test against dest
        // comparing like with like.
        string kits = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pastaKits));
        string leftovers = Layout.PastaLeftovers(kits);
        // (tipo, clube) -> a pasta nova desse clube.
        var alvo = new Dictionary<(string Tipo, string Id), string>();
        foreach (string pasta in pastasNovas)
        {
            try
            {
                string pastaNova = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pasta));
                // Folders that are missing, outside kits, inside leftovers or flagged by
                // Layout.Intocavel are skipped silently.
                if (!Directory.Exists(pastaNova) || !Layout.Dentro(pastaNova, kits) || Layout.Dentro(pastaNova, leftovers) || Layout.Intocavel(pastaNova, kits)) continue;
                // A folder counts only when all its kits share one club id. A later folder for the
                // same type and club overwrites an earlier one in the map.
                var idsDaPasta = ConfigXml.KitsDaPasta(pastaNova).Select(k => k.Id).Distinct().ToList();
                if (idsDaPasta.Count == 1) alvo[(TipoDe(kits, pastaNova), idsDaPasta[0])] = pastaNova;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // With no target folders there is nothing to move towards, so the directory walk is
        // skipped.
        if (alvo.Count == 0) return 0;
        List<string> alts;
        try
        {
            // IgnoreInaccessible stops one unreadable folder from aborting the scan. The list is
            // built in full before any move, so later deletes cannot disturb the enumeration.
            alts = Directory.EnumerateDirectories(kits, "*", new EnumerationOptions {
                    RecurseSubdirectories = true, IgnoreInaccessible = true,
                })
                .Where(d => Layout.EhAlt(Path.GetFileName(d)) && !Layout.Dentro(d, leftovers)).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
        int levados = 0;
        foreach (string alt in alts)
        {
            try
            {
                var pai = Path.GetDirectoryName(alt)!;
                // A relative path with fewer than two segments means the parent is a type folder
                // such as '2D' itself.
                if (Layout.Intocavel(pai, kits) || Path.GetRelativePath(kits, pai).Split(Path.DirectorySeparatorChar).Length < 2)
                    continue; // alternativa solta direto num tipo: não pertence a clube nenhum
                var idsDoPai = ConfigXml.KitsDaPasta(pai).Select(k => k.Id).Distinct().ToList();
                if (idsDoPai.Count != 1 || !alvo.TryGetValue((TipoDe(kits, pai), idsDoPai[0]), out string? dest)) continue; // clube e tipo sem pasta nova: fica onde está
                if (string.Equals(Path.GetFullPath(pai), dest, StringComparison.OrdinalIgnoreCase)) continue; // já está junto do clube
                // Usa a pasta alternativa que o destino já tiver; sem ela, cria uma com o nome da de origem.
                string destAlt = Directory.EnumerateDirectories(dest).FirstOrDefault(d => Layout.EhAlt(Path.GetFileName(d))) ?? Path.Combine(dest, Path.GetFileName(alt));
                LogOperacoes.Log($"  alt folder follows its club folder: {alt} -> {destAlt}");
                LogOperacoes.CriarPasta(destAlt);
                // The file list is snapshotted first, and subfolders keep their relative layout
                // below destAlt.
                foreach (string f in Directory.EnumerateFiles(alt, "*", SearchOption.AllDirectories).ToList())
                {
                    string rel = Path.GetRelativePath(alt, Path.GetDirectoryName(f)!);
                    // rel is '.' for files directly in alt, and mapping it to an empty string puts
                    // them straight into destAlt.
                    string caminho = Layout.CaminhoLivre(Path.Combine(destAlt, rel == "." ? "" : rel), Path.GetFileName(f));
                    LogOperacoes.CriarPasta(Path.GetDirectoryName(caminho)!);
                    File.Move(f, caminho);
                    // The count is per file, so the return value is files moved, not folders.
                    levados++;
                }
                // Apaga as pastas que ficaram vazias, das mais fundas para a de origem.
                foreach (string d in Directory.EnumerateDirectories(alt, "*", SearchOption.AllDirectories).OrderByDescending(p => p.Length).Append(alt).ToList())
                    if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A failure can leave this folder only partly moved. It is logged, and the loop
                // goes on with the next alternate folder.
                LogOperacoes.Log($"  could not move alt folder {alt}: {e.Message}");
            }
        }
        return levados;
    }

    /// <summary>
    /// The first segment below kits is upper-cased, so 'kits/3d/clubA' and 'kits/3D/clubB' both
    /// give the key '3D'.
    /// </summary>
    private static string TipoDe(string kits, string pasta) =>
        Path.GetRelativePath(kits, pasta).Split(Path.DirectorySeparatorChar)[0].ToUpperInvariant();

    /// <summary>Move o arquivo substituído para leftovers\Replaced, mantendo o caminho relativo quando ele estava na pasta de kits.</summary>
    public static string? GuardarSubstituido(string pastaKits, string caminhoAtual)
    {
        // A missing file returns null and nothing is logged.
        if (!File.Exists(caminhoAtual)) return null;
        var pasta = Path.GetDirectoryName(Path.GetFullPath(caminhoAtual))!;
        // Inside the kits folder the subpath is kept, so kits/3D/clubA/x.png goes to
        // leftovers/Replaced/3D/clubA. A file from elsewhere goes straight into Replaced.
        bool pendurado = Layout.Dentro(pasta, pastaKits);
        string destino = Layout.CaminhoLivre(Path.Combine(Layout.PastaLeftovers(pastaKits), Layout.Replaced,
            pendurado ? Path.GetRelativePath(pastaKits, pasta) : ""), Path.GetFileName(caminhoAtual));
        LogOperacoes.CriarPasta(Path.GetDirectoryName(destino)!);
        // The file is moved, not copied, so the original path is free for the new file.
        File.Move(caminhoAtual, destino);
        LogOperacoes.Log($"  moved (replaced by a newer version): {caminhoAtual} -> {destino}");
        return destino;
    }

    /// <summary>Guarda o config.xml antigo como config.old.xml: em leftovers\Old XML quando há pasta graphics acima dele, senão na própria pasta.</summary>
    public static string? GuardarXmlAntigo(string caminhoXml)
    {
        if (!File.Exists(caminhoXml)) return null;
        var pasta = Path.GetDirectoryName(Path.GetFullPath(caminhoXml))!;
        // When a graphics folder exists above the XML, the target is leftovers/Old XML/<path
        // relative to graphics>/config.old.xml. Without one, the file stays in its own folder,
        // renamed.
        var raiz = Layout.AcharGraphics(pasta);
        string destino = raiz != null
            ? Layout.CaminhoLivre(Path.Combine(Layout.PastaLeftovers(Layout.PastaKits(raiz)), Layout.OldXml, Path.GetRelativePath(raiz, pasta)), Layout.ConfigOld)
            : Layout.CaminhoLivre(pasta, Layout.ConfigOld);
        LogOperacoes.CriarPasta(Path.GetDirectoryName(destino)!);
        // The move clears the way for the replacement config.xml at the same path.
        File.Move(caminhoXml, destino);
        LogOperacoes.Log($"  moved (config.xml about to be replaced): {caminhoXml} -> {destino}");
        return destino;
    }
}
