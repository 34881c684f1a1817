/*
 * The user's config.json: the game folder, the chosen catalogue, and the record of installed kits
 * per game folder. Instalados is the flat record older files kept; ConfigService still merges it.
 */
using System.Text.Json.Serialization;
using DorbeNo.Services;

namespace DorbeNo.Models;

public class ConfigLocal
{
    /// <summary>A pasta Kits do jogo.</summary>
    public string PastaJogo { get; set; } = "";

    /// <summary>O catalogo escolhido; 0 quando ainda nao foi.</summary>
    public int Catalogo { get; set; }

    [JsonIgnore]
    public int CatalogoAtual => CatalogoDoJogo.Escolhido(Catalogo, PastaJogo);

    public bool BaixarLicenciados { get; set; }

    public Dictionary<string, KitInstalado> Instalados { get; set; } = [];

    /// <summary>Pasta do jogo -> chave de instalacao -> registro.</summary>
    public Dictionary<string, Dictionary<string, KitInstalado>> InstaladosPorVersao { get; set; } = [];

    /// <summary>Numero do catalogo -> a pasta usada com ele.</summary>
    public Dictionary<string, string> PastasPorVersao { get; set; } = [];

    /// <summary>O registro da pasta atual, criado vazio no primeiro uso.</summary>
    public Dictionary<string, KitInstalado> RegistroDaPastaAtual()
    {
        if (!InstaladosPorVersao.TryGetValue(PastaJogo, out var registro))
            InstaladosPorVersao[PastaJogo] = registro = [];
        return registro;
    }

    /// <summary>A pasta gravada para o catalogo, ou null.</summary>
    public string? PastaDaVersao(int versao) =>
        PastasPorVersao.TryGetValue($"{versao}", out var pasta) ? pasta : null;
}

public class KitInstalado
{
    public int Versao { get; set; }
    public string Hash { get; set; } = "";
    public string InstaladoEm { get; set; } = "";
}
