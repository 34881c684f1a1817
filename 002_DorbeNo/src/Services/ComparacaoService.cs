/*
 * Compares the remote manifest with the local install record and the files on disk, giving one
 * status per kit. Kits the game already has licensed are skipped unless the user asks for them.
 * Entries whose path does not resolve are dropped, so only placeable kits reach DeterminarStatus.
 */
using System.IO;
using DorbeNo.Models;

namespace DorbeNo.Services;

public class ComparacaoService
{
    public ResultadoComparacao Comparar(Manifest manifestRemoto, ConfigLocal configLocal, string pastaJogo, ListaClubes? listaClubes)
    {
        var resultado = new ResultadoComparacao();
        // A manifest without a game number is treated as game 26 for the licensed check.
        var jogo = manifestRemoto.Jogo.GetValueOrDefault(CatalogoDoJogo.Fm26);
        var puladosLicenciado = 0;

        foreach (var time in manifestRemoto.Times)
        {
            ClubeInfo? clube = null;
            // Clube stays null when no list is loaded or the ID is unknown; the kit is still
            // listed.
            listaClubes?.Clubes.TryGetValue(time.Id, out clube);

            foreach (var kit in time.Arquivos)
            {
                // Kit que o jogo ja tem licenciado e pulado, a menos que o usuario peca os licenciados.
                if (!configLocal.BaixarLicenciados && LicenciadosService.JaNoJogo(jogo, time.Id, kit.Tipo))
                {
                    puladosLicenciado++;
                    continue;
                }

                // Entrada cujo caminho nao se resolve dentro da pasta permitida e ignorada.
                if (CaminhoKitHelper.Resolver(pastaJogo, kit) is null)
                {
                    LogService.Registrar($"Ignoring manifest entry with invalid path: {kit.PastaDestino}/{kit.NomeArquivo}");
                    continue;
                }

                var status = DeterminarStatus(kit, configLocal, pastaJogo);
                resultado.Kits.Add(new KitComparado { TimeId = time.Id, Kit = kit, Status = status, Clube = clube });
            }
        }

        if (puladosLicenciado > 0)
            LogService.Registrar($"Licensed kits: {puladosLicenciado} kit(s) skipped (the game already has them licensed)");

        return resultado;
    }

    private StatusKit DeterminarStatus(Kit kit, ConfigLocal configLocal, string pastaJogo)
    {
        // Checks run in a fixed order: no record, then missing file, then version, then hash, and
        // the first hit decides.
        var instalado = ConfigService.ObterInstalado(configLocal, kit);
        if (instalado is null)
            return StatusKit.Novo;

        var arquivo = CaminhoKitHelper.Resolver(pastaJogo, kit);
        if (arquivo is null || !File.Exists(arquivo))
            return StatusKit.Novo;   // Sumiu do disco → tratar como novo.

        if (kit.Versao > instalado.Versao)
            return StatusKit.Desatualizado;

        // An empty stored hash skips this test; for example, stored version 3 with no hash against
        // remote version 3 gives Atualizado.
        if (!string.IsNullOrEmpty(instalado.Hash) &&
            !string.Equals(instalado.Hash, kit.Hash, StringComparison.OrdinalIgnoreCase))
        {
            return StatusKit.Desatualizado;
        }

        return StatusKit.Atualizado;
    }
}
