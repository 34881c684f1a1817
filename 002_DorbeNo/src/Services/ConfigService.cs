/*
 * Loads and saves the user's config.json, which holds the game folder and the per-folder record of
 * installed kits. Saving first merges in install records found on disk, then writes a temporary
 * file and moves it over the real one. ObterInstalado and MarcarComoInstalado work on the current
 * folder's record, keyed by each kit's install key with the bare file name as a fallback.
 */
using System.IO;
using System.Text.Json;
using DorbeNo.Models;

namespace DorbeNo.Services;

public class ConfigService
{
    // Os dados do usuario ficam em Roaming.
    public static readonly string PastaPrograma =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FM Kits Hub");

    /// <summary>
    /// Built per instance from PastaPrograma, so it already reflects any override from the static
    /// constructor.
    /// </summary>
    private readonly string _caminhoArquivo = Path.Combine(PastaPrograma, "config.json");

    static ConfigService()
    {
        // Sobreposicao da pasta de dados, para rodar sem tocar no config.json do usuario.
        var sobreposta = Environment.GetEnvironmentVariable("DORBENO_DADOS");
        // Only a non-empty value takes effect; an unset or empty variable keeps the Roaming
        // folder.
        if (sobreposta is { Length: > 0 })
            PastaPrograma = sobreposta;
    }

    public ConfigLocal Carregar()
    {
        try
        {
            // A missing file gives defaults without any log entry.
            if (!File.Exists(_caminhoArquivo))
                return new ConfigLocal();

            var json = File.ReadAllText(_caminhoArquivo);
            // A file holding literal null also gives defaults.
            var config = JsonSerializer.Deserialize<ConfigLocal>(json) ?? new ConfigLocal();
            // Normaliza a pasta gravada para a pasta Kits.
            if (!string.IsNullOrWhiteSpace(config.PastaJogo))
                config.PastaJogo = CaminhoKitHelper.PastaKits(config.PastaJogo);
            return config;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            LogService.Registrar($"Could not read config.json: {ex.Message}");
            // Any read or parse failure falls back to defaults, and the next save then replaces
            // the file.
            return new ConfigLocal();
        }
    }

    /// <summary>
    /// Relê o arquivo antes de gravar e junta os kits instalados que ele tem e esta sessão não,
    /// para que um registro gravado por outro processo não se perca.
    /// </summary>
    public bool SalvarMesclando(ConfigLocal config)
    {
        try
        {
            if (File.Exists(_caminhoArquivo) &&
                JsonSerializer.Deserialize<ConfigLocal>(File.ReadAllText(_caminhoArquivo)) is { } doDisco)
            {
                // Only keys missing in memory are taken from disk, so this session's entries win
                // when both have the same key.
                Juntar(config.Instalados, doDisco.Instalados);
                foreach (var (pasta, registro) in doDisco.InstaladosPorVersao)
                {
                    if (!config.InstaladosPorVersao.TryGetValue(pasta, out var atual))
                        config.InstaladosPorVersao[pasta] = atual = [];
                    Juntar(atual, registro);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LogService.Registrar($"Could not merge config.json before saving: {ex.Message}");
        }

        // A merge failure is logged, and the save still goes ahead with the in-memory data.
        return Salvar(config);
    }

    /// <summary>Traz de <paramref name="origem"/> o que <paramref name="destino"/> não tem.</summary>
    private static void Juntar(Dictionary<string, KitInstalado> destino, Dictionary<string, KitInstalado>? origem)
    {
        if (origem is null) return;

        foreach (var (chave, registro) in origem)
            destino.TryAdd(chave, registro);
    }

    public bool Salvar(ConfigLocal config)
    {
        try
        {
            Directory.CreateDirectory(PastaPrograma);
            // Remembers the current folder under the current catalogue number, for example
            // PastasPorVersao["27"].
            if (!string.IsNullOrWhiteSpace(config.PastaJogo))
                config.PastasPorVersao[$"{config.CatalogoAtual}"] = config.PastaJogo;
            var opcoes = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(config, opcoes);
            // Grava num arquivo irmao e troca no fim: se a escrita falhar pela metade o original
            // continua valido. O nome e unico por processo.
            var temporario = $"{_caminhoArquivo}.{Environment.ProcessId}.tmp";
            File.WriteAllText(temporario, json);
            File.Move(temporario, _caminhoArquivo, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogService.Registrar($"Could not save config.json: {ex.Message}");
            return false;
        }
    }

    public static KitInstalado? ObterInstalado(ConfigLocal config, Kit kit)
    {
        // Looks only in the current folder's record, never in other folders' records.
        var instalados = config.RegistroDaPastaAtual();

        if (instalados.TryGetValue(kit.ChaveInstalacao, out var registro))
            return registro;
        // Reserva: o registro gravado so pelo nome do arquivo.
        if (instalados.TryGetValue(kit.NomeArquivo, out var registroEstavel))
            return registroEstavel;
        return null;
    }

    public void MarcarComoInstalado(ConfigLocal config, Kit kit)
    {
        var instalados = config.RegistroDaPastaAtual();
        // Troca o registro pelo nome do arquivo pelo registro na chave de instalacao.
        instalados.Remove(kit.NomeArquivo);
        // The timestamp is UTC in the round-trip "o" format.
        instalados[kit.ChaveInstalacao] = new KitInstalado
        {
            Versao      = kit.Versao,
            Hash        = kit.Hash,
            InstaladoEm = DateTime.UtcNow.ToString("o")
        };
    }
}
