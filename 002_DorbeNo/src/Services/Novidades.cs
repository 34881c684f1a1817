/*
 * Keeps the release notes of the version just downloaded in the program's data folder, so they
 * can be read once the new version is running.
 */
using System.IO;
using System.Text.Json;

namespace DorbeNo.Services;

public static class Novidades
{
    public static void Guardar(string versao, string notas)
    {
        try
        {
            Directory.CreateDirectory(ConfigService.PastaPrograma);
            File.WriteAllText(Path.Combine(ConfigService.PastaPrograma, "novidades.json"),
                JsonSerializer.Serialize(new { versao, notas }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // sem as notas a atualizacao segue valendo
            LogService.Registrar($"Could not keep the release notes of {versao}: {ex.Message}");
        }
    }
}
