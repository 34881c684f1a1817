/*
 * Decides where each kit image belongs and keeps the game's mapping file in step with that.
 * PastasDosClubes turns the club database into one unique folder per club ID, using
 * ClubesFemininos for the gender folder and for resolving name clashes, and Layout for the folder
 * names. ColecaoSuite and Layout.Intocavel mark what belongs to the player and must stay
 * untouched. ConfigXml reads, strips and regenerates config.xml files and writes them by swapping
 * in a temp file. Every write or move is recorded in a Diario, whose Desfazer replays the record
 * backwards, and LogOperacoes reports each step to whatever output the interface attaches.
 */
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace FmKits.Organizacao;

/// <summary>Um clube do database: o nome, a pasta do pais, se e selecao.</summary>
public sealed class Clube
{
    /// <summary>
    /// English country name, turned into the country folder through NomeSeguro; when it is empty
    /// the club lands in "Other".
    /// </summary>
    public string PaisIngles { get; init; } = "";

    /// <summary>O nome do clube no database.</summary>
    public string Nome { get; init; } = "";

    /// <summary>Se e um time de selecao.</summary>
    public bool Selecao { get; init; }
}

/// <summary>Os IDs tratados como femininos, embutidos no app.</summary>
public static class ClubesFemininos
{
    /// <summary>
    /// Filled on the first call and kept for the process's lifetime, so a missing or unreadable
    /// resource is never looked up again.
    /// </summary>
    private static HashSet<string>? _ids;

    public static bool Contem(string id) => Ids().Contains(id);

    private static HashSet<string> Ids()
    {
        if (_ids is not null)
        {
            return _ids;
        }

        // Starts empty so that a missing resource, a failed parse or a JSON null all leave no ID
        // counted as female.
        var ids = new HashSet<string>();
        try
        {
            // The resource name is built from the class's namespace, so moving the class to
            // another namespace breaks the lookup and every club silently becomes male.
            using var stream = typeof(ClubesFemininos).Assembly
                .GetManifestResourceStream(typeof(ClubesFemininos).Namespace + ".women-clubs.json");
            if (stream is not null)
            {
                // The set uses default ordinal comparison, so IDs must match the JSON strings
                // exactly.
                ids = System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(stream) ?? ids;
            }
        }
        catch
        {
            // lista embutida ilegivel: nenhum ID e tratado como feminino
        }

        return _ids = ids;
    }
}

/// <summary>As pastas dos times dentro de Kits, ja desfeitas as duplicatas.</summary>
public sealed class PastasDosClubes
{
    /// <summary>Onde cada ID vive, na ordem genero, pais, clube.</summary>
    private readonly Dictionary<string, string> _subpasta;

    /// <summary>
    /// Three passes over every club: name each folder, add "(Woman)" to female clashes, then add
    /// the ID to whatever still clashes. Example: ids 10 and 20 are both "Arsenal" in England and
    /// only 20 is female, so 20 becomes "Arsenal (Woman)", nothing clashes any more, and neither
    /// gets an ID suffix.
    /// </summary>
    public PastasDosClubes(IReadOnlyDictionary<string, Clube> clubes)
    {
        var pastas = new Dictionary<string, (string Pais, string Arquivo)>(clubes.Count);
        foreach (var (id, clube) in clubes)
        {
            // National teams all share one country folder and fall outside the "(Woman)" rule, so
            // two national teams with the same name are told apart only by the ID suffix.
            var pais = clube.Selecao ? Layout.NationalTeams : NomeSeguro(clube.PaisIngles, Layout.Other);
            // A name with nothing valid left falls back to the ID, which cannot clash with another
            // club's ID.
            pastas[id] = (pais, NomeSeguro(clube.Nome, id));
        }

        // o sufixo (Woman) so vai onde o nome colide dentro do pais,
        // fora das selecoes, e so se o ID e da lista dos femininos
        var quantos = Contar(pastas.Values);
        // The keys are copied to a list because the loop writes back into the same dictionary.
        foreach (var id in pastas.Keys.ToList())
        {
            var (pais, arquivo) = pastas[id];
            // The clash key is country plus name and ignores gender. A men's and a women's club
            // with the same name in the same country therefore count as clashing, even though they
            // end up in different gender folders.
            if (quantos[pais + "\\" + arquivo] > 1 && !clubes[id].Selecao && ClubesFemininos.Contem(id))
            {
                pastas[id] = (pais, arquivo + " (Woman)");
            }
        }

        // e so dividida onde ainda colide: dentro do pais, porque a pasta carrega o pais
        quantos = Contar(pastas.Values);
        _subpasta = new Dictionary<string, string>(pastas.Count);
        foreach (var (id, (pais, arquivo)) in pastas)
        {
            // Counting is done again after the renames. If both clubs in a clash are female, both
            // get "(Woman)", they still clash, and they become "Arsenal (Woman) (10)" and "Arsenal
            // (Woman) (20)".
            var dividida = quantos[pais + "\\" + arquivo] > 1;
            // The result is relative to the type folder: gender, then country, then club.
            _subpasta[id] = Path.Combine(Genero(id), pais, dividida ? arquivo + " (" + id + ")" : arquivo);
        }
    }

    private static Dictionary<string, int> Contar(IEnumerable<(string Pais, string Arquivo)> valores)
    {
        // Case is ignored because "Arsenal" and "ARSENAL" would be the same folder on a
        // case-insensitive file system.
        var quantos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pais, arquivo) in valores)
        {
            var chave = pais + "\\" + arquivo;
            quantos[chave] = quantos.TryGetValue(chave, out var n) ? n + 1 : 1;
        }

        return quantos;
    }

    /// <summary>
    /// True only for IDs in the database the class was built from. Other IDs still get a path from
    /// Subpasta, but under Other.
    /// </summary>
    public bool Conhece(string id) => _subpasta.ContainsKey(id);

    /// <summary>Em que pasta de genero o time do jogo vive.</summary>
    public static string Genero(string id) =>
        ClubesFemininos.Contem(id) ? Layout.Woman : Layout.Man;

    /// <summary>O caminho onde a pasta desse time de verdade esta ou deveria estar.</summary>
    public string Subpasta(string id) => _subpasta.TryGetValue(id, out var sub)
        ? sub
        // ID que nao esta no banco: vai para Other
        : Path.Combine(Genero(id), Layout.Other, id);

    /// <summary>
    /// The full path of one kit file: the Kits root, the folder for the type, the club's subfolder,
    /// then the file name built from ID and type.
    /// </summary>
    public string CaminhoCerto(string pastaKits, string id, string tipo) =>
        Path.Combine(pastaKits, RegraKit.PastaDoTipo(tipo), Subpasta(id), RegraKit.NomeArquivo(id, tipo));

    /// <summary>O nome como caminho, sem os caracteres que o Windows nao aceita.</summary>
    public static string NomeSeguro(string nome, string reserva)
    {
        // Removes every character that is not allowed in a file name, then trims. For example
        // "A.C. Milan." becomes "A.C. Milan", because a trailing dot or space is also dropped.
        var invalidos = Path.GetInvalidFileNameChars();
        var limpo = new string(nome.Where(c => !invalidos.Contains(c)).ToArray()).Trim().TrimEnd('.', ' ');
        return limpo.Length > 0 ? limpo : reserva;
    }
}

/// <summary>A relacao dos clubes com a pasta KitsSuite: o que pertence a colecao do jogador.</summary>
public static class ColecaoSuite
{
    /// <summary>Os IDs de clube que algum kit do Suite precisa.</summary>
    public static HashSet<int> ClubesLigados(string pastaKits)
    {
        // Only numeric IDs are collected, so file names whose ID part does not parse as an int are
        // ignored here.
        var ids = new HashSet<int>();
        try
        {
            var raiz = Path.Combine(pastaKits, Layout.KitsSuite);
            if (!Directory.Exists(raiz))
            {
                return ids;
            }

            // Only direct subfolders of KitsSuite are scanned. The IDs come from the png file
            // names, not from what the folder's config.xml says.
            foreach (var pasta in Directory.EnumerateDirectories(raiz))
            {
                if (!File.Exists(Path.Combine(pasta, Layout.ConfigXml)))
                {
                    continue; // pasta sem conjunto: nada depende dela
                }

                // KitsDaPasta enumerates lazily, so errors while reading the files surface inside
                // this loop and are caught below.
                foreach (var (from, _) in ConfigXml.KitsDaPasta(pasta))
                {
                    if (int.TryParse(from, out var id))
                    {
                        ids.Add(id);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // pasta ilegivel: volta o que ja foi lido
        }

        return ids;
    }
}

/// <summary>O config.xml que o jogo le: quem vai pra onde.</summary>
/// <remarks>
/// Uma unica &lt;list id="maps"&gt; por config.xml, uma entrada por mapa.
/// Na raiz, preload false e amend true.
/// </remarks>
public static class ConfigXml
{
    /// <summary>Marca que todo config.xml gerado por nos carrega.</summary>
    public const string Marca = "Generated by FM Kits";

    /// <summary>Marcas antigas: versoes anteriores gravavam o proprio nome na marca.</summary>
    private static readonly string[] MarcasAntigas =
    {
        "Generated by FM Kits Hub",
        "Generated by FM Kit Folder Mapper",
        "Generated by FM XML Configurator",
    };

    /// <summary>
    /// Plain ordinal substring search anywhere in the content. Any file that mentions the current
    /// mark or one of the old marks counts as generated by this program.
    /// </summary>
    public static bool EhNosso(string conteudo) =>
        conteudo.Contains(Marca, StringComparison.Ordinal)
        || MarcasAntigas.Any(m => conteudo.Contains(m, StringComparison.Ordinal));

    /// <summary>Um registro do config.xml: from, to e o kit para onde aponta.</summary>
    public sealed class Registro
    {
        /// <summary>
        /// The game-side name from the from attribute, trimmed.
        /// </summary>
        public string From { get; init; } = "";

        /// <summary>O to inteiro, igual esta.</summary>
        public string To { get; init; } = "";

        /// <summary>Quem destino aponta; null quando o to nao e de pasta nossa.</summary>
        public (string Id, string Tipo)? Kit { get; init; }
    }

    /// <summary>
    /// Reads records at any depth that have both from and to, trimming both values. Returns null
    /// rather than an empty list when the file cannot be parsed or read, so callers can tell a
    /// broken file from one with no mappings.
    /// </summary>
    public static List<Registro>? Ler(string caminho)
    {
        try
        {
            return XDocument.Load(caminho).Descendants("record")
                .Where(r => r.Attribute("from") is not null && r.Attribute("to") is not null)
                .Select(r =>
                {
                    var to = r.Attribute("to")!.Value.Trim();
                    // Kit is null whenever RegraKit.LerDestino does not recognise the destination;
                    // such records are kept with only From and To.
                    return new Registro { From = r.Attribute("from")!.Value.Trim(), To = to, Kit = RegraKit.LerDestino(to) };
                })
                .ToList();
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or IOException or UnauthorizedAccessException)
        {
            return null; // XML quebrado ou ilegivel
        }
    }

    /// <summary>
    /// O conteudo sem os registros que apontam pra uma pasta de kit. O resto
    /// (qualquer registro que nao seja de kit) atravessa intacto.
    /// </summary>
    public static string? SemKits(string caminho)
    {
        try
        {
            // Whitespace is preserved so that everything except the removed records comes back as
            // it was read.
            var doc = XDocument.Load(caminho, LoadOptions.PreserveWhitespace);
            // The records are copied to a list first, because removing elements while walking
            // Descendants directly would break the enumeration.
            foreach (var r in doc.Descendants("record").ToList())
            {
                var to = r.Attribute("to");
                // Exactly the same test that Ler uses to fill Kit, so the records removed here are
                // the ones Ler reports with a Kit.
                if (to is not null && RegraKit.LerDestino(to.Value.Trim()) is not null)
                {
                    r.Remove();
                }
            }

            // SaveOptions.DisableFormatting: sem ele o doc.ToString() devolve o XML
            // reindentado pela formatacao default da LINQ to XML. O resultado
            // precisa preservar os bytes recebidos menos os registros removidos.
            // LoadOptions.PreserveWhitespace ja guarda os whitespace nodes;
            // DisableFormatting faz o ToString respeitar isso.
            return doc.Declaration is not null
                ? doc.Declaration + Environment.NewLine + doc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting)
                : doc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <param name="kits">id e tipo do arquivo; o destino sai de RegraKit.DestinoNoJogo</param>
    public static string Gerar(IEnumerable<(string Id, string Tipo)> kits)
    {
        var sb = new System.Text.StringBuilder();
        // The mark goes first so that EhNosso recognises this file on later runs.
        sb.AppendLine($"<!-- {Marca} -->");
        sb.AppendLine("<record>");
        sb.AppendLine("\t<boolean id=\"preload\" value=\"false\"/>");
        sb.AppendLine("\t<boolean id=\"amend\" value=\"true\"/>");
        sb.AppendLine();
        sb.AppendLine("\t<list id=\"maps\">");
        // IDs that do not parse as a number sort after all numeric ones, each ID kept together. A
        // type missing from RegraKit.TiposArquivo gets index -1 and sorts before the known types of
        // the same ID.
        foreach (var (id, tipo) in kits
                     .OrderBy(k => long.TryParse(k.Id, out var n) ? n : long.MaxValue) // ordem numerica do ID
                     .ThenBy(k => k.Id, StringComparer.Ordinal)
                     .ThenBy(k => Array.IndexOf(RegraKit.TiposArquivo, k.Tipo)))
        {
            // Each from is "id_tipo". The destination comes only from RegraKit.DestinoNoJogo and
            // is inserted into the attribute as is.
            sb.AppendLine($"\t\t<record from=\"{id}_{tipo}\" to=\"{RegraKit.DestinoNoJogo(id, tipo)}\"/>");
        }

        sb.AppendLine("\t</list>");
        sb.AppendLine("</record>");
        return sb.ToString();
    }

    /// <summary>Os kits de uma pasta, lidos pelo nome dos arquivos png.</summary>
    public static IEnumerable<(string Id, string Tipo)> KitsDaPasta(string pasta) =>
        Directory.EnumerateFiles(pasta, "*.png").Select(a => RegraKit.LerNome(Path.GetFileName(a)))
            .Where(k => k.HasValue).Select(k => k!.Value);

    /// <summary>Grava por troca atomica: o arquivo do jogador nunca fica pela metade.</summary>
    public static void GravarAtomico(string caminho, string conteudo)
    {
        // The temp file sits next to the target so that the final Move stays on the same volume.
        var temp = caminho + ".tmp";
        // UTF-8 without a byte-order mark.
        File.WriteAllText(temp, conteudo, new System.Text.UTF8Encoding(false));
        // The overwrite replaces the existing file in one step, so a reader sees either the old
        // content or the new, never a half-written file.
        File.Move(temp, caminho, overwrite: true);
    }
}

/// <summary>O diario de uma execucao: tudo que ela escreveu, para voltar atras.</summary>
public sealed class Diario
{
    /// <summary>Vazio: nem config.xml, nem movimento, nem criacao.</summary>
    public bool Vazio => Movimentos.Count == 0 && Configs.Count == 0 && Criados.Count == 0;

    /// <summary>
    /// Stored in UTC.
    /// </summary>
    public DateTime Quando { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Each move in the order it happened. Desfazer depends on that order to walk the moves
    /// backwards.
    /// </summary>
    public List<Movimento> Movimentos { get; set; } = new();

    public sealed class Movimento
    {
        /// <summary>
        /// Where the file was before the run.
        /// </summary>
        public string De { get; set; } = "";
        /// <summary>
        /// Where the run put it.
        /// </summary>
        public string Para { get; set; } = "";
    }

    /// <summary>
    /// One entry per config.xml written, in the order of writing, each holding the content to
    /// restore.
    /// </summary>
    public List<ConfigEscrito> Configs { get; set; } = new();

    /// <summary>Um config.xml escrito: o conteudo anterior precisa voltar.</summary>
    public sealed class ConfigEscrito
    {
        /// <summary>
        /// The config.xml that was written.
        /// </summary>
        public string Caminho { get; set; } = "";

        /// <summary>null quando nao existia e foi criado: desfazer o apaga.</summary>
        public string? ConteudoAnterior { get; set; }
    }

    /// <summary>Arquivos que a execucao criou, pra o undo apagar de volta.</summary>
    public List<string> Criados { get; set; } = new();

    /// <summary>Volta tudo: configs e movimentos na ordem inversa da escrita, depois apaga os arquivos criados.</summary>
    /// <returns>O que nao pode ser revertido (a pasta mudou de mao depois, ou foi apagado).</returns>
    public List<string> Desfazer()
    {
        // Failures are collected instead of thrown, so one file that cannot be restored does not
        // stop the rest of the undo.
        var problemas = new List<string>();
        LogOperacoes.Log($"Undo: start ({Configs.Count} config.xml, {Movimentos.Count} moves, {Criados.Count} created files)");
        // Walking backwards matters when one path was written more than once: the oldest saved
        // content is restored last and wins.
        foreach (var c in Configs.AsEnumerable().Reverse())
        {
            try
            {
                if (c.ConteudoAnterior is null)
                {
                    if (File.Exists(c.Caminho))
                    {
                        File.Delete(c.Caminho);
                    }

                    LogOperacoes.Log("  undo: config.xml deleted (did not exist before): " + c.Caminho);
                }
                else
                {
                    // Restored through the same temp-file swap used for the original write.
                    ConfigXml.GravarAtomico(c.Caminho, c.ConteudoAnterior);
                    LogOperacoes.Log("  undo: config.xml restored: " + c.Caminho);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problemas.Add(c.Caminho + ": " + ex.Message);
            }
        }

        // Backwards, so chains unwind correctly. After A→B and then B→C, C goes back to B first
        // and then B to A. Walking forwards would find nothing at B.
        foreach (var m in Movimentos.AsEnumerable().Reverse())
        {
            try
            {
                // The file was moved or deleted after the run, so there is nothing to bring back.
                if (!File.Exists(m.Para))
                {
                    problemas.Add(m.Para + ": no longer exists");
                    continue;
                }

                // Never overwrites a file that now sits at the original location; it is reported
                // instead.
                if (File.Exists(m.De))
                {
                    problemas.Add(m.De + ": already exists, not restored");
                    continue;
                }

                // The original folder may have been emptied or removed during the run, so it is
                // recreated first.
                LogOperacoes.CriarPasta(Path.GetDirectoryName(m.De));
                File.Move(m.Para, m.De);
                LogOperacoes.Log("  undo: moved back: " + m.Para + " -> " + m.De);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problemas.Add(m.De + ": " + ex.Message);
            }
        }

        // Deleted last, after configs and moves have been put back.
        foreach (var arq in Criados)
        {
            try
            {
                if (File.Exists(arq))
                {
                    File.Delete(arq);
                }

                LogOperacoes.Log("  undo: deleted created copy: " + arq);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problemas.Add(arq + ": " + ex.Message);
            }
        }

        foreach (var p in problemas)
        {
            // Each problem is also logged, besides being returned to the caller.
            LogOperacoes.Log("  undo warning: " + p);
        }

        LogOperacoes.Log($"Undo: done ({problemas.Count} warning(s))");
        return problemas;
    }
}

/// <summary>A organizacao da pasta: onde cada coisa e onde volta.</summary>
public static class Layout
{
    /// <summary>
    /// Name of the folder that is organised.
    /// </summary>
    public const string Kits = "Kits";
    public const string Leftovers = "Leftovers";
    public const string Duplicates = "Duplicates";
    public const string Unmapped = "Unmapped";
    public const string Replaced = "Replaced";
    public const string OldXml = "Old XML";
    public const string NationalTeams = "National Teams";
    public const string Other = "Other";
    public const string Man = "Man";
    public const string Woman = "Woman";

    /// <summary>Pasta de imagens alternativas: intocavel.</summary>
    public const string Alt = "alt";

    /// <summary>Colecao do jogador: nunca arquivamos nada la dentro.</summary>
    public const string KitsSuite = "KitsSuite";

    public const string Bench = "Bench";
    public const string ConfigXml = "config.xml";
    public const string ConfigOld = "config.old.xml";

    /// <summary>A pasta Kits dentro do graphics dado.</summary>
    public static string PastaKits(string pastaGraphics) => Path.Combine(pastaGraphics, Kits);

    public static string PastaLeftovers(string pastaKits) => Path.Combine(pastaKits, Leftovers);

    /// <summary>O graphics que contem a pasta dada, ou null se ela esta fora de um.</summary>
    public static string? AcharGraphics(string pasta)
    {
        // Walks up from the folder itself to the root. The nearest folder named graphics, in any
        // letter case, wins.
        for (var dir = new DirectoryInfo(Path.GetFullPath(pasta)); dir is not null; dir = dir.Parent)
        {
            if (dir.Name.Equals("graphics", StringComparison.OrdinalIgnoreCase))
            {
                return dir.FullName;
            }
        }

        return null;
    }

    /// <summary>A pasta a ser organizada: dentro de um graphics vira o Kits dele; fora, o Kits da propria pasta, salvo se ela ja se chama Kits.</summary>
    public static string NormalizarPastaKits(string pasta)
    {
        // The path is resolved and any trailing separator removed, so that GetFileName returns the
        // last folder name and not an empty string.
        var resolvida = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pasta));
        var graphics = AcharGraphics(resolvida);
        if (graphics is not null)
        {
            // Inside a graphics tree the result is always that tree's Kits, even when a deeper
            // folder was given. Picking .../graphics/Kits/Man returns .../graphics/Kits.
            return PastaKits(graphics);
        }

        // so aceita o nome exato: um Kits com sufixo ganha um Kits dentro
        return Path.GetFileName(resolvida).Equals(Kits, StringComparison.OrdinalIgnoreCase)
            ? resolvida
            : PastaKits(resolvida);
    }

    /// <summary>Se o nome e o da pasta alt, em qualquer letra.</summary>
    public static bool EhAlt(string nome) => nome.Equals(Alt, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The three type names, in this order.
    /// </summary>
    public static readonly string[] Tipos = { "3D", "GK", "2D" };

    /// <summary>O que NAO e nosso: os arquivos deles ficam fora de tudo e as pastas deles intactas.</summary>
    /// <remarks>
    /// Dentro da Kits/: o que esta em KitsSuite ou Bench no primeiro nivel, ou abaixo
    /// de um componente alt em qualquer nivel.
    /// </remarks>
    public static bool Intocavel(string caminho, string pastaKits)
    {
        // caminho fora da Kits/ nao entra nessa regra
        if (!Dentro(caminho, pastaKits))
        {
            // The Kits folder itself also returns false, because Dentro only accepts paths
            // strictly below it.
            return false;
        }

        // The path relative to Kits, split into its parts. For KitsSuite/Club/1_3D.png that gives
        // three parts.
        var relativo = Path.GetRelativePath(pastaKits, Path.GetFullPath(caminho))
            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // os componentes que sao pastas: no arquivo, o ultimo e ele mesmo
        var componentes = File.Exists(caminho) ? relativo.Length - 1 : relativo.Length;
        // Only folder parts count. A file named KitsSuite lying directly in Kits has zero folder
        // parts and is not protected. A path that does not exist is treated as a folder, so all
        // its parts count.
        if (componentes > 0
            && (relativo[0].Equals(KitsSuite, StringComparison.OrdinalIgnoreCase)
                || relativo[0].Equals(Bench, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Any folder level named alt protects what lies below it. Man/England/alt/x.png is caught
        // at its third part.
        for (var i = 0; i < componentes; i++)
        {
            if (EhAlt(relativo[i]))
            {
                return true;
            }
        }

        return false;
    }

    public static bool Dentro(string caminho, string pasta)
    {
        var caminhoCompleto = Path.GetFullPath(caminho);
        // A separator is added so that .../Kits2/x does not pass as being inside .../Kits. The
        // comparison ignores case.
        var pastaCompleta = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pasta)) + Path.DirectorySeparatorChar;
        return caminhoCompleto.StartsWith(pastaCompleta, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Um destino que nao ocupe nada: sufixo (2) ate achar um livre que nao e <paramref name="pasta"/>/<paramref name="nomeArquivo"/>.</summary>
    public static string CaminhoLivre(string pasta, string nomeArquivo)
    {
        // Starts with the name as given, which is returned as is when it is free.
        var nome = Path.GetFileNameWithoutExtension(nomeArquivo);
        var extensao = Path.GetExtension(nomeArquivo);
        var destino = Path.Combine(pasta, nomeArquivo);
        // Folders count as taken too. If 1_3D.png exists, the result is "1_3D (2).png", then
        // "(3)", and so on.
        for (var copia = 2; File.Exists(destino) || Directory.Exists(destino); copia++)
        {
            destino = Path.Combine(pasta, $"{nome} ({copia}){extensao}");
        }

        return destino;
    }
}

/// <summary>Para onde vai o log desta execucao: a interface pluga o campo do app.</summary>
public static class LogOperacoes
{
    /// <summary>
    /// Null until the interface attaches an output. While it is null, messages are dropped.
    /// </summary>
    public static Action<string>? Saida { get; set; }

    public static void Log(string mensagem)
    {
        try
        {
            // An exception thrown by the output is swallowed, so logging can never stop a move or
            // an undo.
            Saida?.Invoke(mensagem);
        }
        catch
        {
            // log e olho, nunca trava o trabalho
        }
    }

    public static void CriarPasta(string? pasta)
    {
        // Logs only when the folder is actually created, so folders that already existed do not
        // appear in the log.
        if (Directory.Exists(pasta)) return;
        Directory.CreateDirectory(pasta);
        Log($"  folder created: {pasta}");
    }
}
