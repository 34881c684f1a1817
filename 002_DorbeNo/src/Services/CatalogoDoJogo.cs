/*
 * Maps a game number to its catalogue. Only 26 and 27 are known, and an unknown choice falls back
 * to a guess from the Kits folder's version. Each game gets its own API root.
 */
using FmKits.Organizacao;

namespace DorbeNo.Services;

/// <summary>
/// O jogo por tras do catalogo: ha um catalogo por versao do jogo.
/// </summary>
public static class CatalogoDoJogo
{
    public const int Fm26 = 26;
    public const int Fm27 = 27;

    public static readonly int[] Disponiveis = [Fm27, Fm26];

    private const string RaizProducao = "https://api.kits-catalog.example";

    /// <summary>
    /// DORBENO_API_BASE aponta o catalogo para um servidor local; so vale https://127.0.0.1.
    /// </summary>
    private static string RaizApi =>
        Environment.GetEnvironmentVariable("DORBENO_API_BASE") is { } local && local.StartsWith("https://127.0.0.1:", StringComparison.Ordinal)
            ? local.TrimEnd('/')
            : RaizProducao;

    public static bool Existe(int jogo) => jogo is Fm26 or Fm27;

    /// <summary>O jogo a supor pela pasta: FM26 se a pasta for de versao ate o FM26, senao FM27.</summary>
    public static int Padrao(string pastaKits) =>
        VersoesFM.DaPasta(pastaKits) is <= Fm26 ? Fm26 : Fm27;

    /// <summary>O jogo escolhido — se ele existe; caso contrario, a melhor suposicao da pasta aberta.</summary>
    public static int Escolhido(int escolhido, string pastaKits) =>
        Existe(escolhido) ? escolhido : Padrao(pastaKits);

    /// <summary>
    /// A raiz do catalogo do jogo. O FM26 segue na raiz.
    /// </summary>
    public static string Api(int jogo) => jogo == Fm27 ? RaizApi + "/fm27" : RaizApi;
}
