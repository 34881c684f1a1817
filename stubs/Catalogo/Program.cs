/*
 * Stand-in for the catalogue API, the kit and crest CDN and the update server: serves the files of
 * a folder as they are, over HTTPS on 127.0.0.1:<porta> with the self-signed certificate beside
 * this file (cert.pem, for IP 127.0.0.1), and over plain HTTP on <porta>+1, the only scheme the
 * update base accepts on this machine. A request path is a file path under the folder, so the
 * folder holds files such as "clubs", "fm27/manifest", "colours" or "latest.json".
 *   dotnet run --project stubs/Catalogo -- <pasta> [porta]
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

if (args.Length == 0)
{
    Console.Error.WriteLine("uso: <pasta> [porta]");
    return 2;
}

var porta = args.Length > 1 ? int.Parse(args[1]) : 5443;
await using var servidor = await Catalogo.Servidor.IniciarAsync(args[0], porta);
Console.WriteLine($"https://127.0.0.1:{porta}/ e http://127.0.0.1:{porta + 1}/ servindo {Path.GetFullPath(args[0])}");
await servidor.WaitForShutdownAsync();
return 0;

namespace Catalogo
{
    public static class Servidor
    {
        public static async Task<WebApplication> IniciarAsync(string pasta, int porta)
        {
            var certificado = X509Certificate2.CreateFromPemFile(
                Path.Combine(AppContext.BaseDirectory, "cert.pem"), Path.Combine(AppContext.BaseDirectory, "key.pem"));
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, porta, l => l.UseHttps(certificado));
                k.Listen(IPAddress.Loopback, porta + 1);
            });

            var app = builder.Build();
            // Arquivos sem extensao (manifest, colours) tambem saem.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(pasta)),
                ServeUnknownFileTypes = true,
                DefaultContentType = "application/octet-stream",
            });
            await app.StartAsync();
            return app;
        }
    }
}
