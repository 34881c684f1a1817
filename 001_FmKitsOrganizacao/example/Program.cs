/*
 * Example of the organizer library on its own: "organizar" tidies a Kits folder with the clubs of a
 * JSON file and writes the run's Diario beside it; "desfazer" reads that Diario back and undoes the
 * run. Every step of the library goes to the console through LogOperacoes.
 */
using System.Text.Json;
using FmKits.Organizacao;

LogOperacoes.Saida = Console.WriteLine;

switch (args)
{
    case ["organizar", var pasta, var arquivoClubes, ..]:
    {
        var clubes = JsonSerializer.Deserialize<Dictionary<string, Clube>>(File.ReadAllText(arquivoClubes)) ?? [];
        var resultado = new Organizador(Layout.NormalizarPastaKits(pasta), new PastasDosClubes(clubes)).Executar();
        var arquivoDiario = args.Length > 3 ? args[3] : "diario.json";
        File.WriteAllText(arquivoDiario, JsonSerializer.Serialize(resultado.Diario, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"Diario: {Path.GetFullPath(arquivoDiario)}");
        return 0;
    }
    case ["desfazer", var arquivoDiario]:
    {
        var diario = JsonSerializer.Deserialize<Diario>(File.ReadAllText(arquivoDiario)) ?? new Diario();
        return diario.Desfazer().Count == 0 ? 0 : 1;
    }
    default:
        Console.Error.WriteLine("uso: organizar <pasta> <clubes.json> [diario.json] | desfazer <diario.json>");
        return 2;
}
