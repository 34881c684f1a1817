/*
 * Loads a crest image once per numeric club id and shares one in-flight download among every
 * caller who asks meanwhile, queuing their callbacks in Estado and invoking them all on
 * completion. A semaphore caps concurrent fetches at six, and each fetch tries up to three times
 * with growing delays. A 404 is cached as a null image, while other failures drop the entry so a
 * later request starts over.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorbeNo.Services;

// Busca o escudo do clube sob demanda na CDN e guarda em cache
// em memória. URL: <base>/<clubeId>_club.png, o mesmo padrão dos arquivos do jogo.
public static class EscudoService
{
    private const string UrlBase = "https://crests.example";
    private const int DownloadsSimultaneos = 6;
    private const int Tentativas = 3;

    // HttpClient estático: reusa conexões de um lote de downloads.
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Shared across all crests; waiting callers are released one by one as earlier fetches finish.
    /// </summary>
    private static readonly SemaphoreSlim _fila = new(DownloadsSimultaneos);

    // null => baixado (sem escudo / falhou); ausente => ainda não foi pedido
    private class Estado
    {
        public ImageSource? Imagem;
        public bool Concluido;
        public readonly List<Action<ImageSource?>> Espera = new();
    }

    private static readonly Dictionary<string, Estado> _cache = new();

    public static void Carregar(string clubeId, Action<ImageSource?> quandoPronto)
    {
        // Empty or non-numeric ids call back with null immediately and trigger no request.
        if (string.IsNullOrEmpty(clubeId) || !clubeId.All(char.IsDigit))
        {
            quandoPronto(null);
            return;
        }

        if (_cache.TryGetValue(clubeId, out var estado))
        {
            // Finished entries call back synchronously; pending ones just queue the callback.
            if (estado.Concluido) quandoPronto(estado.Imagem);
            else estado.Espera.Add(quandoPronto);
            return;
        }

        estado = new Estado();
        estado.Espera.Add(quandoPronto);
        _cache[clubeId] = estado;
        // Started without awaiting; results arrive only through the queued callbacks.
        _ = BaixarAsync(clubeId, estado);
    }

    private static async Task BaixarAsync(string clubeId, Estado estado)
    {
        ImageSource? imagem = null;
        var falhaTemporaria = false;

        await _fila.WaitAsync();
        try
        {
            for (var tentativa = 1; tentativa <= Tentativas; tentativa++)
            {
                try
                {
                    var url = $"{UrlBase}/{clubeId}_club.png";
                    using var resposta = await _http.GetAsync(url);
                    // A 404 is final: no retry, and the null result stays cached.
                    if (resposta.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        falhaTemporaria = false;
                        break; // clube sem escudo no catálogo
                    }

                    resposta.EnsureSuccessStatusCode();
                    var bytes = await resposta.Content.ReadAsByteArrayAsync();
                    imagem = Decodificar(bytes);
                    falhaTemporaria = false;
                    break;
                }
                catch (Exception) when (tentativa < Tentativas)
                {
                    falhaTemporaria = true;
                    // Waits 500 ms after the first failure and 1000 ms after the second.
                    await Task.Delay(500 * tentativa); // espera curta antes de nova tentativa
                }
                catch (Exception ex)
                {
                    falhaTemporaria = true;
                    LogService.Registrar($"Crest download failed for club {clubeId}: {ex.Message}");
                    break;
                }
            }
        }
        finally
        {
            _fila.Release();
        }

        // Falha temporária não é cacheada: um novo pedido vai tentar de novo.
        // Já o 404 (sem escudo no catálogo) fica no cache.
        if (falhaTemporaria) _cache.Remove(clubeId);
        estado.Imagem = imagem;
        estado.Concluido = true;

        foreach (var cb in estado.Espera) cb(imagem);
        estado.Espera.Clear();
    }

    private static ImageSource? Decodificar(byte[] bytes)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.StreamSource = new MemoryStream(bytes);
        // Decodes at 72 pixels wide; OnLoad reads the stream fully, and Freeze lets the image be
        // used from any thread.
        img.DecodePixelWidth = 72;
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        img.Freeze();
        return img;
    }
}
