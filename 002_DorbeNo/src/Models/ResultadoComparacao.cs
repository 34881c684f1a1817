/*
 * What ComparacaoService gives back: one entry per placeable kit of the manifest, with the club it
 * belongs to when the club list knows it, and whether it is new, outdated or up to date.
 */
namespace DorbeNo.Models;

public class ResultadoComparacao
{
    public List<KitComparado> Kits { get; set; } = [];
}

public class KitComparado
{
    public string TimeId { get; set; } = "";
    public Kit Kit { get; set; } = new();
    public StatusKit Status { get; set; }
    public ClubeInfo? Clube { get; set; }
}

public enum StatusKit
{
    Novo,
    Desatualizado,
    Atualizado
}
