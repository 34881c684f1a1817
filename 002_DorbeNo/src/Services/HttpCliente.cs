/*
 * One shared HttpClient for the app, reusing connections, decompressing every supported encoding
 * and limiting each request to 30 seconds.
 */
using System.Net;
using System.Net.Http;

namespace DorbeNo.Services;

// Cliente HTTP único do app: reusa conexões (downloads em paralelo) e sabe
// descomprimir as respostas que chegam em gzip/deflate.
public static class HttpCliente
{
    public static readonly HttpClient Instance = new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.All
    })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
}
