/*
 * The catalogue's kit manifest for one game: each team with its kit files, where each goes in the
 * Kits folder, its version and its SHA-256. ChaveInstalacao is the key the install record keeps.
 */
using System.Text.Json.Serialization;

namespace DorbeNo.Models;

public class Manifest
{
    /// <summary>O jogo do catalogo; sem ele, o comparador supoe o 26.</summary>
    [JsonPropertyName("jogo")]
    public int? Jogo { get; set; }

    [JsonPropertyName("times")]
    public List<TimeManifest> Times { get; set; } = [];
}

public class TimeManifest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("arquivos")]
    public List<Kit> Arquivos { get; set; } = [];
}

public class Kit
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "";

    /// <summary>"2D", "3D" ou "GK".</summary>
    [JsonPropertyName("pasta_destino")]
    public string PastaDestino { get; set; } = "";

    [JsonPropertyName("nome_arquivo")]
    public string NomeArquivo { get; set; } = "";

    /// <summary>SHA-256 em hex.</summary>
    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("versao")]
    public int Versao { get; set; }

    [JsonPropertyName("tamanho_bytes")]
    public long TamanhoBytes { get; set; }

    /// <summary>
    /// Pasta e nome juntos: registros antigos usavam so o nome do arquivo.
    /// </summary>
    [JsonIgnore]
    public string ChaveInstalacao => PastaDestino + "/" + NomeArquivo;
}
