/*
 * Opens a folder in Windows Explorer and reports whether it could start.
 */
using System.Diagnostics;
using System.IO;

namespace DorbeNo.Services
{
    public static class PastaHelper
    {
        public static bool Abrir(string pasta)
        {
            try
            {
                // A blank or missing path returns false without starting anything; any exception
                // is logged and also returns false.
                if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) return false;
                // Abre a pasta no Explorer; o caminho vai entre aspas por causa de eventuais espaços.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Path.GetFullPath(pasta)}\"") { UseShellExecute = true });
                return true;
            }
            catch (Exception ex) { LogService.Registrar($"Could not open folder '{pasta}': {ex.Message}"); return false; }
        }
    }
}
