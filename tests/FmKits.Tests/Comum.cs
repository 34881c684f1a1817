using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;

// As classes do app guardam estado estatico (tabela de clubes, pasta de dados) e os testes mudam
// variaveis de ambiente e a lista de processos: um teste por vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FmKits.Tests;

internal static class Comum
{
    /// <summary>A pasta de dados do app (config.json, log) e decidida uma vez por processo.</summary>
    public static readonly string PastaDados = Path.Combine(Path.GetTempPath(), "fmkits-dados-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Iniciar() => Environment.SetEnvironmentVariable("DORBENO_DADOS", PastaDados);

    public static string Raiz()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "jogo.sh"))) return dir.FullName;
        throw new DirectoryNotFoundException("raiz do repositorio");
    }

    /// <summary>O stub do catalogo sobre a pasta: https na porta, http na seguinte.</summary>
    public static async Task<(WebApplication App, int Porta)> IniciarCatalogoAsync(string pasta)
    {
        for (var tentativa = 0; ; tentativa++)
        {
            var porta = Random.Shared.Next(20000, 60000);
            try { return (await Catalogo.Servidor.IniciarAsync(pasta, porta), porta); }
            catch (IOException) when (tentativa < 20) { }
        }
    }

    public static void Escrever(string caminho, string conteudo = "x")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllText(caminho, conteudo);
    }

    /// <summary>Os arquivos da arvore, relativos a ela, com "/" e em ordem.</summary>
    public static List<string> Arvore(string pasta) =>
        Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories)
            .Select(a => Path.GetRelativePath(pasta, a).Replace('\\', '/')).Order(StringComparer.Ordinal).ToList();
}

/// <summary>Uma pasta temporaria apagada no fim do teste.</summary>
internal sealed class PastaTemp : IDisposable
{
    public string Caminho { get; } = Directory.CreateTempSubdirectory("fmkits-").FullName;

    public string this[string relativo] => Path.Combine(Caminho, relativo);

    public void Dispose()
    {
        try { Directory.Delete(Caminho, true); } catch (IOException) { }
    }
}

/// <summary>Troca uma variavel de ambiente e devolve o valor de antes no fim.</summary>
internal sealed class Variavel : IDisposable
{
    private readonly string _nome;
    private readonly string? _antes;

    public Variavel(string nome, string? valor)
    {
        _nome = nome;
        _antes = Environment.GetEnvironmentVariable(nome);
        Environment.SetEnvironmentVariable(nome, valor);
    }

    public void Dispose() => Environment.SetEnvironmentVariable(_nome, _antes);
}
