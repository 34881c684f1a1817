/*
 * Turns the kit manifest into per-country packs and downloads one pack at a time. Agrupar groups
 * each team's resolvable kits under the country the club list gives it, attaching a display name
 * and a flag from CarregarBandeira, whose static cache is shared by every caller. BaixarAsync
 * takes one of those packs, downloads its kits into a subfolder named by NomePastaDoPack, counts
 * the outcomes in a ResultadoPaco and finally runs the XML generation over that folder.
 */
using System.IO;
using DorbeNo.Models;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorbeNo.Services
{
    public class PacoService
    {
        private readonly DownloadService _downloadService = new DownloadService();
        private readonly XmlKitsService _xmlKitsService = new XmlKitsService();

        public static List<PacoPais> Agrupar(Manifest manifest, ListaClubes? clubes)
        {
            // Packs are keyed by the raw country string from the club list, so two countries
            // sharing a flag code (Crimeia and Ucrânia both use "ua") still form separate packs.
            var porIso = new Dictionary<string, PacoPais>();
            // HashSet por país (HashSet<string> como valor para poder contar clubes únicos por país).
            var clubesUnicos = new Dictionary<string, HashSet<string>>();

            // A lista de clubes é opcional; sem ela, retorna uma lista vazia.
            if (clubes == null) return [];

            foreach (var time in manifest.Times)
            {
                // Se existe mapeamento do clube -> país.
                if (!clubes.Clubes.TryGetValue(time.Id, out var info) || string.IsNullOrWhiteSpace(info.Pais)) continue;

                // Só entra no paco kit cujo caminho pode ser resolvido — clube sem kit resolvido fica de fora.
                var kitsDisponiveis = time.Arquivos.Where(k => CaminhoKitHelper.Resolver(Path.GetTempPath(), k) != null).ToList();
                // Resolving against the temp path only tests whether a kit path can be built; a
                // team left with no such kit adds neither kits nor a club count.
                if (kitsDisponiveis.Count == 0) continue;

                if (!porIso.TryGetValue(info.Pais, out var paco))
                {
                    // A country missing from PaisesData keeps its raw name and gets an empty code,
                    // so CarregarBandeira gives it no flag.
                    var (nome, iso) = PaisesData.Lista.TryGetValue(info.Pais, out var p) ? p : (info.Pais, "");
                    paco = new PacoPais
                    {
                        NomeOriginal = info.Pais,
                        Nome = nome,
                        Iso = iso,
                        Bandeira = CarregarBandeira(iso)
                    };
                    porIso[info.Pais] = paco;
                    // Both dictionaries get the country at the same time, which the Add below and
                    // the final count loop rely on.
                    clubesUnicos[info.Pais] = [];
                }

                // Registra os kits deste clube e marca o clube como coberto.
                paco.Kits.AddRange(kitsDisponiveis);
                // The set counts each team Id once, so a team listed twice with two kits each adds
                // four kits but only one club.
                clubesUnicos[info.Pais].Add(time.Id);
            }

            // Grava o número final de clubes únicos em cada país.
            foreach (var paco in porIso.Values)
                paco.TotalClubes = clubesUnicos[paco.NomeOriginal].Count;

            // Ordena por nome do país (CurrentCultureIgnoreCase) e devolve como lista.
            return porIso.Values.OrderBy(p => p.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // Mantém as mesmas instâncias de imagem
        private static readonly Dictionary<string, ImageSource?> _bandeiras = [];

        /// <summary>
        /// An empty code returns null and is not cached; a failed load is cached as null, so a
        /// missing flag is logged once and never retried.
        /// </summary>
        public static ImageSource? CarregarBandeira(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return null;
            if (_bandeiras.TryGetValue(iso, out var cache)) return cache;

            ImageSource? imagem = null;
            try
            {
                // BitmapCacheOption.OnLoad lê a imagem inteira na hora; Freeze() permite usá-la em outras threads.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // Loads from the application's resources, so the code "gb-sct" reads
                // Assets/Flags/gb-sct.png.
                bmp.UriSource = new Uri($"pack://application:,,,/Assets/Flags/{iso}.png");
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                imagem = bmp;
            }
            catch (Exception ex) { LogService.Registrar($"Could not load flag '{iso}': {ex.Message}"); }

            _bandeiras[iso] = imagem;
            return imagem;
        }

        /// <summary>Nome da pasta que vai dentro do kitpack: prefixo fixo + nome do país com os
        /// caracteres inválidos do Windows retirados.</summary>
        public static string NomePastaDoPack(PacoPais paco)
        {
            var invalidos = Path.GetInvalidFileNameChars();
            var nome = new string(paco.Nome.Where(c => !invalidos.Contains(c)).ToArray()).Trim();
            // A name made only of invalid characters such as ':' or '?' yields "FM Kits Hub -
            // Pack".
            return "FM Kits Hub - " + (nome.Length == 0 ? "Pack" : nome);
        }

        public class ResultadoPaco
        {
            public int Sucesso { get; set; }
            public int Falhas { get; set; }
            public bool Cancelado { get; set; }
            public List<string> Erros { get; } = [];
            public string PastaDoPack { get; set; } = "";
        }

        /// <summary>
        /// aoAndar receives a 1-based current item, the total and the current file name; progresso
        /// receives the fraction done. Concurrency and the pause between parts come from the
        /// current download profile.
        /// </summary>
        public async Task<ResultadoPaco> BaixarAsync(
            PacoPais paco, string pastaEscolhida,
            Action<int, int, string> aoAndar, Action<double> progresso, CancellationToken cancelamento)
        {
            var resultado = new ResultadoPaco();
            resultado.PastaDoPack = Path.Combine(pastaEscolhida, NomePastaDoPack(paco));
            Directory.CreateDirectory(resultado.PastaDoPack);

            var pastas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var (maxConcorrencia, intervaloEntrePartes) = DownloadOpcoes.DoPerfilAtual();

            await _downloadService.BaixarTodosAsync(
                paco.Kits, resultado.PastaDoPack, maxConcorrencia,
                p =>
                {
                    // With 9 of 10 kits done this shows item 10 of 10, and Math.Min keeps it at 10
                    // once all 10 are done.
                    aoAndar(Math.Min(p.Concluidos + 1, p.Total), p.Total, p.ArquivoAtual);
                    progresso(p.Fracao);
                },
                (kit, r) =>
                {
                    if (r.Sucesso)
                    {
                        var caminho = CaminhoKitHelper.Resolver(resultado.PastaDoPack, kit);
                        if (caminho != null) pastas.Add(Path.GetDirectoryName(caminho)!);
                        resultado.Sucesso++;
                    }
                    else
                    {
                        resultado.Falhas++;
                        var entrada = $"{kit.NomeArquivo}: {r.Erro}";
                        resultado.Erros.Add(entrada);
                        LogService.Registrar($"Pack download failed ({paco.Nome}) - {entrada}");
                    }
                }, cancelamento, intervaloEntrePartes);

            // Runs once BaixarTodosAsync returns, over whatever the pack folder now holds.
            await _xmlKitsService.GerarAsync(resultado.PastaDoPack);

            // True only if a cancel was requested before every kit reported: with 10 kits, 7
            // successes and 1 failure give 8 < 10, so the pack counts as cancelled, while a cancel
            // arriving after all 10 gives false.
            resultado.Cancelado = cancelamento.IsCancellationRequested && resultado.Sucesso + resultado.Falhas < paco.Kits.Count;
            return resultado;
        }
    }
}
