using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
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

    /// <summary>
    /// Roda a acao numa thread sem CAP_DAC_OVERRIDE e CAP_DAC_READ_SEARCH (as capacidades sao por
    /// thread no Linux): como root, so assim uma pasta 000 fica ilegivel.
    /// </summary>
    public static T ComoUsuarioComum<T>(Func<T> acao)
    {
        T resultado = default!;
        ExceptionDispatchInfo? erro = null;
        var thread = new Thread(() =>
        {
            int[] cabecalho = [0x20080522, 0], dados = new int[6];   // versao 3; efetivo, permitido, herdavel
            capget(cabecalho, dados);
            dados[0] &= ~0b110;
            capset(cabecalho, dados);
            try { resultado = acao(); } catch (Exception ex) { erro = ExceptionDispatchInfo.Capture(ex); }
        });
        thread.Start();
        thread.Join();
        erro?.Throw();
        return resultado;
    }

    [DllImport("libc")] private static extern int capget(int[] cabecalho, int[] dados);
    [DllImport("libc")] private static extern int capset(int[] cabecalho, int[] dados);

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
