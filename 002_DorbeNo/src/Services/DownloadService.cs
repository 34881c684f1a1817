/*
 * Downloads each kit to a ".tmp" file beside its destination, hashing the bytes with SHA-256 as
 * they stream in. Only a matching hash lets the file replace the destination, and a differing old
 * file is first handed to Sobras. Each single attempt is wrapped by a retry loop that repeats only
 * transient failures, waiting between tries and adding a query parameter. The batch method runs a
 * few workers that claim kits by atomic index and fold per-kit fractions into one overall progress
 * figure under a single lock.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using FmKits.Organizacao;
using DorbeNo.Models;

namespace DorbeNo.Services;

/// <summary>
/// Outcome of one download; the retry loop reads Transitorio only when neither Sucesso nor
/// Cancelado is set.
/// </summary>
public class ResultadoDownload
{
    public bool Sucesso { get; set; }
    public bool Cancelado { get; set; }
    public string? Erro { get; set; }

    // Falha passageira (rede fora do ar, servidor ocupado): vale a pena insistir.
    public bool Transitorio { get; set; }
}

/// <summary>
/// Fracao is the mean of per-kit fractions, e.g. 4 kits with one finished and one at 0.5 gives (1 +
/// 0.5) / 4 = 0.375.
/// </summary>
public record ProgressoLote(int Concluidos, int Total, double Fracao, string ArquivoAtual);

// Reporta direto no thread que chama, sem depender de SynchronizationContext
// estar capturado no ponto exato em que o progresso é construído.
internal sealed class ProgressoDireto<T>(Action<T> acao) : IProgress<T>
{
    /// <summary>
    /// Runs the action synchronously on whichever thread calls Report, so in a batch it runs on the
    /// downloading thread; hence the locking around shared sums.
    /// </summary>
    public void Report(T valor) => acao(valor);
}

public class DownloadService
{
    // Downloads paralelos no lote.
    public const int DownloadsSimultaneos = 4;

    // Tentativas de cada download antes de desistir de vez: um soluço de rede ou um
    // servidor ocupado não deve derrubar o arquivo na primeira pancada.
    private const int TotalTentativas = 3;

    // Tempo máximo aguardando um pedaço dos dados. Uma CDN que trava no meio do
    // arquivo sem encerrar a conexão não pode deixar o download parado para sempre.
    private static readonly TimeSpan TimeoutLeitura = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Three attempts need only two waits: 1s after the first failure, 2s after the second, and
    /// none after the last.
    /// </summary>
    private static readonly TimeSpan[] EsperaEntreTentativas =
        { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2) };

    /// <summary>
    /// Each attempt number is passed through to BaixarUmaVezAsync, which uses it to alter the
    /// request URL on retries.
    /// </summary>
    public Task<ResultadoDownload> BaixarEVerificarAsync(Kit kit, string pastaJogoBase,
        IProgress<double>? progresso = null, CancellationToken cancelamento = default) =>
        ExecutarComRetentativasAsync(tentativa => BaixarUmaVezAsync(kit, pastaJogoBase, progresso, cancelamento, tentativa),
            kit.NomeArquivo, cancelamento);

    /// <summary>
    /// Returns true when the batch was cancelled, not when it succeeded; individual failures
    /// surface only through aoConcluirKit.
    /// </summary>
    public async Task<bool> BaixarVariosAsync(IReadOnlyList<Kit> kits, string pastaBase,
        Action<Kit, ResultadoDownload>? aoConcluirKit, IProgress<ProgressoLote>? progresso,
        CancellationToken cancelamento, int simultaneos = DownloadsSimultaneos)
    {
        var trava = new object();
        var fracoes = new double[kits.Count];
        var soma = 0.0;
        var concluidos = 0;
        var cancelado = false;

        // Snapshots the counters under the lock but calls Report outside it; an empty list reports
        // a fraction of 1.
        void reportar(string arquivo)
        {
            ProgressoLote relatorio;
            lock (trava) relatorio = new ProgressoLote(concluidos, kits.Count,
                kits.Count == 0 ? 1 : soma / kits.Count, arquivo);
            progresso?.Report(relatorio);
        }

        // Fila por índice atômico: cada worker pega o próximo kit livre, sem lock na
        // escolha. Frações gravadas em array pré-alocado; somas por kit dentro do lock.
        var proximo = -1;

        async Task Trabalhador()
        {
            while (!cancelamento.IsCancellationRequested)
            {
                // Starting from -1 means the first worker gets index 0; each index is handed out
                // exactly once, and workers whose index passes the end stop.
                var indice = Interlocked.Increment(ref proximo);
                if (indice >= kits.Count) return;

                var kit = kits[indice];
                var resultado = await BaixarEVerificarAsync(kit, pastaBase,
                    new ProgressoDireto<double>(fracao =>
                    {
                        lock (trava)
                        {
                            // Adds only the change, so soma stays equal to the sum of fracoes
                            // without re-summing, e.g. 0.3 rising to 0.5 adds 0.2.
                            soma += fracao - fracoes[indice];
                            fracoes[indice] = fracao;
                        }

                        reportar(kit.NomeArquivo);
                    }), cancelamento);

                // A cancelled kit is not counted as finished and aoConcluirKit is not called; the
                // other workers stop at their next loop check.
                if (resultado.Cancelado)
                {
                    cancelado = true;
                    return;
                }

                lock (trava)
                {
                    // Failed kits also count as fully done here, so the overall fraction still
                    // reaches 1 when every kit has been tried.
                    soma += 1 - fracoes[indice];
                    fracoes[indice] = 1;
                    concluidos++;
                    // No lock: o chamador pode atualizar a interface a cada kit.
                    aoConcluirKit?.Invoke(kit, resultado);
                }

                reportar(kit.NomeArquivo);
            }
        }

        // Worker count is simultaneos clamped to the kit count, with at least one: 10 kits give 4
        // workers, 2 kits give 2, and 0 kits give 1 that returns at once.
        var workers = Enumerable.Range(0, Math.Max(1, Math.Min(simultaneos, kits.Count)))
            .Select(_ => Task.Run(Trabalhador));
        await Task.WhenAll(workers);
        return cancelado || cancelamento.IsCancellationRequested;
    }

    // `tentar` recebe o número da tentativa (0 na primeira): quem baixa usa isso para
    // não receber o resultado cacheado de um blip transitório da tentativa anterior.
    public static async Task<ResultadoDownload> ExecutarComRetentativasAsync(
        Func<int, Task<ResultadoDownload>> tentar, string nomeArquivo,
        CancellationToken cancelamento, TimeSpan[]? esperas = null)
    {
        // Callers may pass their own waits; the last entry is reused if there are fewer than
        // needed.
        esperas ??= EsperaEntreTentativas;
        var resultado = new ResultadoDownload();
        for (var tentativa = 0; tentativa < TotalTentativas; tentativa++)
        {
            resultado = await tentar(tentativa);
            // Success, cancellation and non-transient failures return immediately, without the
            // attempt-count suffix.
            if (resultado.Sucesso || resultado.Cancelado || !resultado.Transitorio) return resultado;

            // No wait after the final attempt.
            if (tentativa == TotalTentativas - 1) break; // esgotou o orçamento

            // tentativa + 2 is the 1-based number of the next attempt, so failing attempt 0 logs
            // "2/3".
            LogService.Registrar($"Download of {nomeArquivo} failed ({resultado.Erro}); " +
                $"retrying ({tentativa + 2}/{TotalTentativas}).");
            try
            {
                await Task.Delay(esperas[Math.Min(tentativa, esperas.Length - 1)], cancelamento);
            }
            catch (OperationCanceledException)
            {
                // Cancelling during the wait yields a Cancelled result rather than the last
                // failure.
                return new ResultadoDownload { Cancelado = true, Erro = "Cancelled." };
            }
        }

        // Only a transient failure that used every attempt gets this suffix, e.g. "HTTP 503 ...
        // (after 3 attempts)".
        resultado.Erro = $"{resultado.Erro} (after {TotalTentativas} attempts)";
        return resultado;
    }

    private async Task<ResultadoDownload> BaixarUmaVezAsync(Kit kit, string pastaJogoBase,
        IProgress<double>? progresso, CancellationToken cancelamento, int tentativa)
    {
        // A null path from the resolver is a permanent failure and is never retried.
        var caminhoFinal = CaminhoKitHelper.Resolver(pastaJogoBase, kit);
        if (caminhoFinal == null)
            return Falha($"Invalid path in manifest (folder '{kit.PastaDestino}', " +
                $"file '{kit.NomeArquivo}').");
        // Only absolute https URLs are accepted; anything else fails without retry.
        if (!Uri.TryCreate(kit.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return Falha("Download URL is not a valid HTTPS address: " + kit.Url);

        // Tentativas repetidas passam um parâmetro novo: foge de qualquer cache
        // intermediário que tenha guardado a resposta com problema.
        if (tentativa > 0)
        {
            var ub = new UriBuilder(uri);
            // UriBuilder.Query keeps its leading '?', so [1..] strips it: "?a=1" becomes
            // "a=1&retry=1" and an empty query becomes "retry=1".
            ub.Query = (ub.Query.Length > 1 ? ub.Query[1..] + "&" : "") + $"retry={tentativa}";
            uri = ub.Uri;
        }

        // Baixa para temporário, confere o hash e só então move para o destino final,
        // guardando a versão antiga. O `finally` apaga o parcial em qualquer falha,
        // inclusive cancelamento.
        var caminhoTemp = caminhoFinal + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminhoFinal)!);

            // ResponseHeadersRead lets the body be streamed in chunks instead of buffered whole,
            // which the per-read timeout below relies on.
            using var resposta = await HttpCliente.Instance.GetAsync(uri,
                HttpCompletionOption.ResponseHeadersRead, cancelamento);
            if (!resposta.IsSuccessStatusCode)
            {
                var codigo = (int)resposta.StatusCode;
                // 5xx, 408 and 429 are treated as transient; every other status fails for good.
                return Falha($"HTTP {codigo} while downloading {kit.Url}",
                    codigo >= 500 || codigo is 408 or 429);
            }

            var total = resposta.Content.Headers.ContentLength;
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The linked source fires on user cancellation or on the read timer, and the catch
            // clauses tell them apart by checking cancelamento.
            using (var leitura = CancellationTokenSource.CreateLinkedTokenSource(cancelamento))
            {
                await using var origem = await resposta.Content.ReadAsStreamAsync(cancelamento);
                await using var destino = new FileStream(caminhoTemp, FileMode.Create, FileAccess.Write,
                    FileShare.None, 81920, useAsync: true);
                var buffer = new byte[81920];
                long lidos = 0;
                while (true)
                {
                    // Timeout por leitura (renova a cada pedaço recebido): sem isso, um
                    // servidor que para de mandar bytes sem encerrar a conexão deixava
                    // o download — e a fila inteira atrás dele — travados para sempre.
                    leitura.CancelAfter(TimeoutLeitura);
                    var quantos = await origem.ReadAsync(buffer, leitura.Token);
                    if (quantos == 0) break;
                    hasher.AppendData(buffer, 0, quantos);
                    // The write uses only the user token, so the read timer never interrupts disk
                    // writes.
                    await destino.WriteAsync(buffer.AsMemory(0, quantos), cancelamento);
                    lidos += quantos;
                    // Progress is reported only when Content-Length is known and positive;
                    // Math.Min caps it at 1 if more bytes arrive than declared.
                    if (total is > 0) progresso?.Report(Math.Min(1.0, (double)lidos / total.Value));
                }
            }

            // ToHexString yields uppercase hex, so the manifest hash is compared ignoring case.
            var hashCalculado = Convert.ToHexString(hasher.GetHashAndReset());
            // A mismatch is retried, and the next attempt carries a new query parameter.
            if (!hashCalculado.Equals(kit.Hash, StringComparison.OrdinalIgnoreCase))
                return Falha($"Hash mismatch. Expected: {kit.Hash}, got: {hashCalculado}",
                    transitorio: true);

            // A versão substituída é guardada antes de ser sobrescrita.
            GuardarVersaoAntiga(pastaJogoBase, kit, caminhoFinal, hashCalculado);

            // After a successful move the temp file no longer exists, so the finally block has
            // nothing to delete.
            File.Move(caminhoTemp, caminhoFinal, overwrite: true);
            LogService.Registrar($"  downloaded: {kit.NomeArquivo} v{kit.Versao} ({kit.TamanhoBytes} bytes, " +
                $"sha256 {hashCalculado[..12]}...) -> {caminhoFinal}");
            progresso?.Report(1.0);
            return new ResultadoDownload { Sucesso = true };
        }
        catch (OperationCanceledException) when (cancelamento.IsCancellationRequested)
        {
            return new ResultadoDownload { Cancelado = true, Erro = "Cancelled." };
        }
        catch (OperationCanceledException)
        {
            // Só o timeout interno: cancelamento do usuário é o `when` que vem antes.
            return Falha("The connection timed out.", transitorio: true);
        }
        catch (Exception ex)
        {
            // Network and I/O errors are retried; any other exception fails at once.
            return Falha(ex.Message, transitorio: ex is HttpRequestException or IOException);
        }
        finally
        {
            // Clean-up errors are swallowed so they cannot replace the real result.
            try { if (File.Exists(caminhoTemp)) File.Delete(caminhoTemp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void GuardarVersaoAntiga(string pastaJogoBase, Kit kit, string caminhoFinal, string hashNovo)
    {
        // Nothing is preserved when there is no existing file or its content already matches the
        // new hash.
        if (!File.Exists(caminhoFinal)) return;
        using (var atual = File.OpenRead(caminhoFinal))
            if (Convert.ToHexString(SHA256.HashData(atual))
                    .Equals(hashNovo, StringComparison.OrdinalIgnoreCase))
                return; // mesmo conteúdo: nada a guardar

        Sobras.GuardarSubstituido(pastaJogoBase, caminhoFinal);
    }

    private static ResultadoDownload Falha(string erro, bool transitorio = false) =>
        new() { Sucesso = false, Erro = erro, Transitorio = transitorio };
}
