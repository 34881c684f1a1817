/*
 * The app's log: one timestamped line per call, appended to log.txt in the program's data folder.
 * A write that fails is dropped, so logging never stops the work it reports on.
 */
using System.IO;

namespace DorbeNo.Services;

public static class LogService
{
    public static string CaminhoArquivo => Path.Combine(ConfigService.PastaPrograma, "log.txt");

    /// <summary>Downloads em paralelo registram ao mesmo tempo: uma linha por vez.</summary>
    private static readonly object _trava = new();

    public static void Registrar(string mensagem)
    {
        try
        {
            lock (_trava)
            {
                Directory.CreateDirectory(ConfigService.PastaPrograma);
                File.AppendAllText(CaminhoArquivo, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {mensagem}{Environment.NewLine}");
            }
        }
        catch
        {
            // log e olho, nunca trava o trabalho
        }
    }
}
