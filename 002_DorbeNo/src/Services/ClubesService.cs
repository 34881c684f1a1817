/*
 * Builds the club list, mapping each ID to a name, country and league, for one game from the
 * catalogue API, then adds national teams from an embedded resource. The compact clubs-lite form
 * is tried first; if it fails or cannot be read, it returns null and the full clubs list is
 * fetched instead. Network, JSON and cancellation errors in the outer call end in null, which
 * leaves kits shown by ID only.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorbeNo.Models;

namespace DorbeNo.Services;

public class ClubesService
{
    public const string LigaSelecoes = "National Teams";

    /// <summary>
    /// Wire shape of clubs-lite: each club is an array of name, country index and league index,
    /// with both indexes pointing into the shared Paises and Ligas lists.
    /// </summary>
    private sealed class ClubesLite
    {
        [JsonPropertyName("atualizado_em")]
        public string AtualizadoEm { get; set; } = "";

        [JsonPropertyName("paises")]
        public List<string> Paises { get; set; } = [];

        [JsonPropertyName("ligas")]
        public List<string> Ligas { get; set; } = [];

        [JsonPropertyName("clubes")]
        public Dictionary<string, JsonElement[]> Clubes { get; set; } = [];
    }

    private static string ClubsLiteUrl(int jogo) => CatalogoDoJogo.Api(jogo) + "/clubs-lite";
    private static string ClubsUrl(int jogo)     => CatalogoDoJogo.Api(jogo) + "/clubs";

    /// <summary>
    /// Busca a resolucao id -> nome/pais/liga no jogo dado: o "clubs-lite" primeiro, leve, com a
    /// lista completa como reserva. Retorna null se a rede falhar — nesse caso os kits aparecem
    /// pelo id, so sem o nome por cima.
    /// </summary>
    public async Task<ListaClubes?> BuscarClubesAsync(int jogo)
    {
        try
        {
            // The full list is fetched only when the lite call returns null; errors from the full
            // fetch reach the catch below.
            var lista = await BuscarLiteAsync(jogo) ?? await BuscarCompletaAsync(jogo);
            // National teams are merged only into a list that was actually fetched.
            if (lista is not null)
                CarregarSelecoes(lista);
            return lista;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            LogService.Registrar($"Could not fetch clubs: {ex.Message}");
            return null;
        }
    }

    private static async Task<ListaClubes?> BuscarLiteAsync(int jogo)
    {
        try
        {
            var resposta = await HttpCliente.Instance.GetAsync(ClubsLiteUrl(jogo));
            if (!resposta.IsSuccessStatusCode)
                return null;

            var json = await resposta.Content.ReadAsStringAsync();
            var lite = JsonSerializer.Deserialize<ClubesLite>(json);
            if (lite is null)
                return null;

            var lista = new ListaClubes { AtualizadoEm = lite.AtualizadoEm };
            foreach (var (id, tupla) in lite.Clubes)
            {
                // Tuples with fewer than three items are skipped rather than read out of range.
                if (tupla.Length < 3)
                    continue;

                // GetInt32 throws on a non-integer element; the catch below turns that into a
                // fallback to the full list.
                var ip = tupla[1].GetInt32();
                var il = tupla[2].GetInt32();
                // An index outside a lookup list gives an empty string; for example, ip = 5 with 3
                // countries leaves Pais as "".
                lista.Clubes[id] = new ClubeInfo
                {
                    Nome     = tupla[0].GetString() ?? "",
                    Pais     = ip >= 0 && ip < lite.Paises.Count ? lite.Paises[ip] : "",
                    LigaNome = il >= 0 && il < lite.Ligas.Count  ? lite.Ligas[il] : ""
                };
            }

            return lista;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException or FormatException)
        {
            // Um corpo fora do formato cai aqui: sem o log, os kits sumiriam sem nenhuma pista.
            LogService.Registrar($"Could not read clubs-lite ({ex.Message}); trying the full list.");
            return null;
        }
    }

    /// <summary>
    /// Junta o assets/nations.json na mesma lista pelo codigo de cada selecao. O clube do
    /// catalogo ganha quando o codigo ja existe.
    /// </summary>
    private static void CarregarSelecoes(ListaClubes lista)
    {
        try
        {
            var res = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/nations.json"));
            if (res is null)
            {
                LogService.Registrar("Embedded nation list not found.");
                return;
            }

            using var stream = res.Stream;
            // Each entry maps an ISO key to an array whose first two items are the team name and a
            // country name.
            var selecoes = JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream);
            if (selecoes is null)
                return;

            // Nome do pais → chave do pais (PaisesData). Selecao sem pais correspondente fica
            // com o nome dela.
            var nomeDoPais = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // TryAdd keeps the first key for a country name that appears twice.
            foreach (var (chave, pais) in PaisesData.Lista)
                if (pais.Nome.Length > 0)
                    nomeDoPais.TryAdd(pais.Nome, chave);

            foreach (var (iso, selecao) in selecoes)
            {
                // Catalogue entries win: an ISO key already in the list is left untouched, and
                // arrays shorter than two items are skipped.
                if (selecao.Length < 2 || lista.Clubes.ContainsKey(iso))
                    continue;

                // Pais becomes the PaisesData key whose name matches the second item, and falls
                // back to the team name when none matches.
                lista.Clubes[iso] = new ClubeInfo
                {
                    Nome     = selecao[0],
                    Iso      = iso,
                    Pais     = nomeDoPais.TryGetValue(selecao[1], out var chavePais) ? chavePais : selecao[0],
                    LigaNome = LigaSelecoes,
                    Selecao  = true
                };
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException)
        {
            LogService.Registrar($"Could not read the embedded nation list: {ex.Message}");
        }
    }

    private static async Task<ListaClubes?> BuscarCompletaAsync(int jogo)
    {
        // This path has no catch of its own, so its errors go to the handler in BuscarClubesAsync.
        var resposta = await HttpCliente.Instance.GetAsync(ClubsUrl(jogo));
        if (!resposta.IsSuccessStatusCode)
            return null;

        var json = await resposta.Content.ReadAsStringAsync();
        // A body of literal null deserialises to null, which the caller passes on unchanged.
        return JsonSerializer.Deserialize<ListaClubes>(json);
    }
}
