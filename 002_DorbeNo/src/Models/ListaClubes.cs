/*
 * The catalogue's club list: club ID to name, country, league and, for national teams, the ISO
 * code. The /clubs body deserializes straight into it; clubs-lite and the embedded nations fill
 * the same shape.
 */
using System.Text.Json.Serialization;

namespace DorbeNo.Models;

public class ListaClubes
{
    [JsonPropertyName("atualizado_em")]
    public string AtualizadoEm { get; set; } = "";

    [JsonPropertyName("clubes")]
    public Dictionary<string, ClubeInfo> Clubes { get; set; } = [];
}

public class ClubeInfo
{
    [JsonPropertyName("nome")]
    public string Nome { get; set; } = "";

    /// <summary>O pais como vem do jogo: a chave de PaisesData.</summary>
    [JsonPropertyName("pais")]
    public string Pais { get; set; } = "";

    [JsonPropertyName("liga")]
    public string LigaNome { get; set; } = "";

    [JsonPropertyName("iso")]
    public string Iso { get; set; } = "";

    [JsonPropertyName("selecao")]
    public bool Selecao { get; set; }
}
