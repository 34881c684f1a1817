/*
 * Exercises the game-colour service against a shell script run as a child process, which the tests
 * wait on until its process name reads "fm". The situation test checks three cases: no game,
 * version 26 accepted and version 24 refused. The update test builds a temporary HOME holding one
 * save and an existing colour file, and serves a colour catalogue from a local server. It then
 * checks how the catalogue merges into the file and which exception each missing input raises.
 * HOME and DORBENO_API_BASE are replaced through Variavel only for the duration of the test.
 */
using System.Diagnostics;
using System.Text.Json;
using DorbeNo.Services;
using FmKits.Organizacao;
using static FmKits.Tests.Comum;
using Cores = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>>;

namespace FmKits.Tests;

public class CoresJogoServiceTests
{
    /// <summary>O stand-in do jogo (stubs/jogo.sh), encerrado pelo id no fim.</summary>
    private sealed class Jogo : IDisposable
    {
        private readonly Process _processo;

        public Jogo(int versao, string pasta)
        {
            // The script gets the version number and the folder as its two arguments.
            _processo = Process.Start("/bin/sh", [Path.Combine(Raiz(), "stubs", "jogo.sh"), $"{versao}", pasta]);
            // Polls up to 100 times at 50 ms, about five seconds, until the process reports the
            // name "fm". Running out of time is not an error here, so a script that never gets
            // there shows up as a failed assertion instead.
            for (var i = 0; i < 100 && !EhFm(); i++) Thread.Sleep(50);
        }

        private bool EhFm()
        {
            // Process caches what it has read, so without Refresh ProcessName would keep returning
            // the first value it saw.
            _processo.Refresh();
            return _processo.ProcessName == "fm";
        }

        public void Dispose()
        {
            // WaitForExit after Kill keeps the next Jogo in the same test from overlapping a
            // process that is still exiting when VerSituacao scans for the game.
            _processo.Kill();
            _processo.WaitForExit();
            _processo.Dispose();
        }
    }

    [Fact]
    public void VerSituacao_SemJogo_Suportado_ENaoSuportado()
    {
        using var t = new PastaTemp();
        // Runs before any Jogo is started, so it relies on no other process named "fm" running on
        // the machine.
        Assert.Equal(CoresJogoService.Situacao.SemJogo, CoresJogoService.VerSituacao(out _));

        using (new Jogo(26, t.Caminho))
        {
            Assert.Equal(CoresJogoService.Situacao.Pronto, CoresJogoService.VerSituacao(out var versao));
            Assert.Equal(26, versao);
        }

        using (new Jogo(24, t.Caminho))
        {
            Assert.Equal(CoresJogoService.Situacao.VersaoNaoSuportada, CoresJogoService.VerSituacao(out var versao));
            Assert.Equal(24, versao);
        }
    }

    [Fact]
    public async Task AtualizarAsync_JuntaAsCores_SoCriaClubesDaSuite_EFalhaSemSaveSemCoresOuSemJogo()
    {
        using var t = new PastaTemp();
        Directory.CreateDirectory(t["home/Documents"]);
        using var home = new Variavel("HOME", t["home"]);
        var dados = VersoesFM.PastaDados(26);
        Escrever(Path.Combine(dados, "games", "x.fm"));
        var arquivo = Path.Combine(dados, "kit-colours.json");
        Escrever(arquivo, JsonSerializer.Serialize(new Cores
        {
            ["10"] = new() { ["home"] = ["#000000"], ["third"] = ["#111111"] },
            ["30"] = new() { ["home"] = ["#303030"] },
        }));
        Escrever(t["api/colours"], JsonSerializer.Serialize(new Cores
        {
            ["10"] = new() { ["home"] = ["#FF0000", "#FFFFFF"], ["away"] = ["#0000FF"] },
            ["11"] = new() { ["home"] = ["#00FF00"] },
            ["12"] = new() { ["home"] = ["#FFFF00"] },
        }));
        var (app, porta) = await IniciarCatalogoAsync(t["api"]);
        await using var _ = app;
        using var api = new Variavel("DORBENO_API_BASE", $"https://127.0.0.1:{porta}");
        var progresso = new Progress<double>();

        using (new Jogo(26, t.Caminho))
        {
            // Only club 11 is passed as a club to create. Club 10 already exists in the local file
            // and is replaced, while club 12 is in neither and is left out.
            var resultado = await CoresJogoService.AtualizarAsync(progresso, CancellationToken.None, [11], null);

            Assert.Equal(new CoresJogoService.Resultado(3, 2, 1), resultado);
            var gravadas = JsonSerializer.Deserialize<Cores>(File.ReadAllText(arquivo))!;
            // Club 30 is not in the catalogue, so it survives untouched beside the two clubs
            // written from the catalogue.
            Assert.Equal(["10", "11", "30"], gravadas.Keys.Order());
            Assert.Equal(["#FF0000", "#FFFFFF"], gravadas["10"]["home"]);
            // A catalogue entry replaces the whole club entry, so the local "third" kit of club 10
            // is gone.
            Assert.False(gravadas["10"].ContainsKey("third"));
            Assert.Equal(["#303030"], gravadas["30"]["home"]);

            // An empty catalogue body must raise SemCoresException. It runs before the save is
            // deleted, so the save check cannot be the cause.
            File.WriteAllText(t["api/colours"], "");
            await Assert.ThrowsAsync<CoresJogoService.SemCoresException>(() => CoresJogoService.AtualizarAsync(progresso, CancellationToken.None, null, null));

            // Removing the only .fm file under games must raise SemSaveException.
            File.Delete(Path.Combine(dados, "games", "x.fm"));
            await Assert.ThrowsAsync<CoresJogoService.SemSaveException>(() => CoresJogoService.AtualizarAsync(progresso, CancellationToken.None, null, null));
        }

        // Outside the using block the script has been killed, so asking for version 26 raises
        // SemJogoException.
        await Assert.ThrowsAsync<CoresJogoService.SemJogoException>(() => CoresJogoService.AtualizarAsync(progresso, CancellationToken.None, null, 26));
    }
}
