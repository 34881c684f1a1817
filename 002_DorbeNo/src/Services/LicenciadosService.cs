/*
 * The kits each game already ships licensed, from an embedded list: per game number, club ID to
 * the kit types the game has. Read once and kept for the process's lifetime.
 */
using System.Text.Json;

namespace DorbeNo.Services;

public static class LicenciadosService
{
    /// <summary>Jogo -> ID do clube -> tipos de kit; vazio se a lista embutida nao le.</summary>
    private static Dictionary<string, Dictionary<string, string[]>>? _lista;

    public static bool JaNoJogo(int jogo, string timeId, string tipo) =>
        Lista().TryGetValue($"{jogo}", out var clubes)
        && clubes.TryGetValue(timeId, out var tipos)
        && tipos.Contains(tipo, StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, Dictionary<string, string[]>> Lista()
    {
        if (_lista is not null)
            return _lista;

        var lista = new Dictionary<string, Dictionary<string, string[]>>();
        try
        {
            using var stream = typeof(LicenciadosService).Assembly
                .GetManifestResourceStream(typeof(LicenciadosService).Namespace + ".licensed-kits.json");
            if (stream is not null)
                lista = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string[]>>>(stream) ?? lista;
        }
        catch (JsonException ex)
        {
            // lista ilegivel: nenhum kit conta como licenciado
            LogService.Registrar($"Could not read the licensed kits list: {ex.Message}");
        }

        return _lista = lista;
    }
}
