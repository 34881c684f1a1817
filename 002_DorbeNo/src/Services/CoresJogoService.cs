/*
 * Brings the catalogue's kit colours into the in-game plugin's colours file. VerSituacao looks only
 * at the running processes: the game is the one named "fm", and its version comes from
 * VersoesFM.DoProcesso. AtualizarAsync needs the game running and a saved game in its data folder,
 * downloads {Api}/colours (club ID to kit type to colours) and merges it into kit-colours.json:
 * clubs already there get their kits replaced, and new clubs are created only for the clubs the
 * player's KitsSuite uses, when that set is known.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using FmKits.Organizacao;

namespace DorbeNo.Services;

public static class CoresJogoService
{
    private const string NomeProcesso = "fm";
    private const string ArquivoCores = "kit-colours.json";

    public enum Situacao { SemJogo, VersaoNaoSuportada, Pronto }

    /// <summary>Kits e clubes gravados, e quantos desses clubes foram criados.</summary>
    public sealed record Resultado(int Kits, int Clubes, int Criados);

    public sealed class SemJogoException : Exception;

    /// <summary>O plugin aplica as cores num jogo salvo: sem save, nao ha onde aplicar.</summary>
    public sealed class SemSaveException : Exception;

    public sealed class SemCoresException : Exception;

    public sealed class VersaoNaoSuportadaException(int versao) : Exception
    {
        public int Versao { get; } = versao;
    }

    /// <summary>
    /// A janela chama a cada 2 s: so olha os processos. A versao fica null quando o processo
    /// nao se deixa ler.
    /// </summary>
    public static Situacao VerSituacao(out int? versao)
    {
        versao = null;
        var processos = Process.GetProcessesByName(NomeProcesso);
        try
        {
            if (processos.Length == 0) return Situacao.SemJogo;
            versao = processos.Select(VersoesFM.DoProcesso).FirstOrDefault(v => v is not null);
            return versao is int v && !VersoesFM.Todas.Contains(v) ? Situacao.VersaoNaoSuportada : Situacao.Pronto;
        }
        finally
        {
            foreach (var p in processos) p.Dispose();
        }
    }

    public static async Task<Resultado> AtualizarAsync(IProgress<double> progresso, CancellationToken ct,
        HashSet<int>? clubesDaSuite, int? versaoDaPasta)
    {
        var situacao = VerSituacao(out var versao);
        if (situacao == Situacao.SemJogo) throw new SemJogoException();
        if (situacao == Situacao.VersaoNaoSuportada) throw new VersaoNaoSuportadaException(versao!.Value);

        var jogo = versao ?? versaoDaPasta ?? VersoesFM.MaisNova;
        var dados = VersoesFM.PastaDados(jogo);
        var saves = Path.Combine(dados, "games");
        if (!Directory.Exists(saves) || !Directory.EnumerateFiles(saves, "*.fm").Any())
            throw new SemSaveException();

        // Erros de HTTP e o cancelamento sobem: a janela trata.
        var json = await HttpCliente.Instance.GetStringAsync(CatalogoDoJogo.Api(jogo) + "/colours", ct);
        var novas = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<Cores>(json);
        if (novas is null || novas.Count == 0) throw new SemCoresException();

        var arquivo = Path.Combine(dados, ArquivoCores);
        var atuais = File.Exists(arquivo) ? JsonSerializer.Deserialize<Cores>(File.ReadAllText(arquivo)) ?? [] : [];

        int kits = 0, clubes = 0, criados = 0, vistos = 0;
        foreach (var (id, kitsDoClube) in novas)
        {
            ct.ThrowIfCancellationRequested();
            var existe = atuais.ContainsKey(id);
            // nenhuma cor e criada para clube que a KitsSuite do jogador nao usa
            if (existe || clubesDaSuite is null || (int.TryParse(id, out var n) && clubesDaSuite.Contains(n)))
            {
                atuais[id] = kitsDoClube;
                kits += kitsDoClube.Count;
                clubes++;
                if (!existe) criados++;
            }

            progresso.Report(++vistos / (double)novas.Count);
        }

        ConfigXml.GravarAtomico(arquivo, JsonSerializer.Serialize(atuais, new JsonSerializerOptions { WriteIndented = true }));
        LogService.Registrar($"Kit colours of FM {jogo}: {kits} kit(s) of {clubes} club(s) written, {criados} club(s) created -> {arquivo}");
        return new Resultado(kits, clubes, criados);
    }

    /// <summary>ID do clube -> tipo de kit -> cores "#RRGGBB".</summary>
    private sealed class Cores : Dictionary<string, Dictionary<string, List<string>>>;
}
