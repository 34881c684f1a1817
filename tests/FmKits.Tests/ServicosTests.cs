/*
 * Tests config persistence, the comparison of a manifest with installed kits, kit path resolution
 * and friendly kit type labels. ConfigServiceTests shares one config.json in PastaDados and
 * deletes it in the constructor, which xUnit runs once per test. ComparacaoServiceTests marks some
 * kits as installed and writes some to disk, then checks the status given to each kit.
 * CaminhoKitHelperTests sets the club list through the static DefinirClubes, so one test's list
 * stays in place until another test changes it.
 */
using System.Text.Json;
using DorbeNo.Models;
using DorbeNo.Services;
using static FmKits.Tests.Comum;

namespace FmKits.Tests;

public class ConfigServiceTests
{
    private static readonly string Arquivo = Path.Combine(PastaDados, "config.json");

    public ConfigServiceTests()
    {
        if (File.Exists(Arquivo)) File.Delete(Arquivo);
    }

    [Fact]
    public void SalvarECarregar_DevolveAConfig_ComAPastaNormalizadaParaKits()
    {
        using var t = new PastaTemp();
        var service = new ConfigService();
        var config = new ConfigLocal { PastaJogo = t["graphics"], Catalogo = 26, BaixarLicenciados = true };
        // The kit is recorded under the current game folder, keyed by "PastaDestino/NomeArquivo",
        // as the later check of "3D/10_home_3d.png" shows.
        service.MarcarComoInstalado(config, new Kit { PastaDestino = "3D", NomeArquivo = "10_home_3d.png", Versao = 2, Hash = "ab" });

        Assert.True(service.Salvar(config));
        var lida = service.Carregar();

        // PastaJogo comes back normalised to graphics/Kits, while PastaDaVersao(26) and the
        // installed register stay keyed by the graphics folder itself.
        Assert.Equal(t["graphics/Kits"], lida.PastaJogo);
        Assert.Equal(26, lida.Catalogo);
        Assert.True(lida.BaixarLicenciados);
        Assert.Equal(t["graphics"], lida.PastaDaVersao(26));
        Assert.Equal(2, lida.InstaladosPorVersao[t["graphics"]]["3D/10_home_3d.png"].Versao);
    }

    [Fact]
    public void SalvarMesclando_GuardaOQueOutroProcessoGravou_EOProprioGanha()
    {
        var service = new ConfigService();
        // Plays the part of a file written by another process, with an entry in the flat
        // Instalados plus two entries in the current folder's register.
        var outro = new ConfigLocal { PastaJogo = "/jogo/Kits" };
        outro.Instalados["antigo.png"] = new KitInstalado { Versao = 1 };
        outro.RegistroDaPastaAtual()["3D/1_home_3d.png"] = new KitInstalado { Versao = 1 };
        outro.RegistroDaPastaAtual()["3D/2_home_3d.png"] = new KitInstalado { Versao = 1 };
        service.Salvar(outro);

        var esta = new ConfigLocal { PastaJogo = "/jogo/Kits" };
        esta.RegistroDaPastaAtual()["3D/2_home_3d.png"] = new KitInstalado { Versao = 5 };
        // In the merged result, entries only on disk survive (antigo.png and 1_home), while this
        // instance's value wins on conflict: 2_home goes from 1 to 5.
        Assert.True(service.SalvarMesclando(esta));

        var lida = service.Carregar();
        Assert.Equal(1, lida.Instalados["antigo.png"].Versao);
        Assert.Equal(1, lida.RegistroDaPastaAtual()["3D/1_home_3d.png"].Versao);
        Assert.Equal(5, lida.RegistroDaPastaAtual()["3D/2_home_3d.png"].Versao);
    }

    [Fact]
    public void ConfigQuebrada_DaOsPadroes()
    {
        Directory.CreateDirectory(PastaDados);
        // Unparseable JSON must give default values instead of an exception.
        File.WriteAllText(Arquivo, "{ quebrado");

        var lida = new ConfigService().Carregar();

        Assert.Equal("", lida.PastaJogo);
        Assert.Equal(0, lida.Catalogo);
        Assert.Empty(lida.InstaladosPorVersao);
    }
}

public class ComparacaoServiceTests
{
    /// <summary>
    /// Tipo comes from LerNome, so a name that does not parse would fail here through .Value on
    /// null.
    /// </summary>
    private static Kit Kit(string nome, string pasta = "3D", int versao = 2, string hash = "AB") =>
        new() { Tipo = FmKits.Organizacao.RegraKit.LerNome(nome)!.Value.Tipo, PastaDestino = pasta, NomeArquivo = nome, Versao = versao, Hash = hash };

    [Fact]
    public void Comparar_DaNovoDesatualizadoEAtualizado_EDescartaCaminhoInvalido()
    {
        using var t = new PastaTemp();
        var pasta = t["Kits"];
        var config = new ConfigLocal { PastaJogo = pasta };
        var service = new ConfigService();
        var kits = new[]
        {
            Kit("1_home_3d.png"), Kit("2_home_3d.png"), Kit("3_home_3d.png"), Kit("4_home_3d.png"),
            Kit("5_home_3d.png"), Kit("6_home_3d.png"), Kit("7_home_3d.png", pasta: "GK"),
        };
        // Kit 1 is never marked, so it is Novo, and kit 2 is marked but has no file on disk, so it
        // is also Novo. Kit 3 has version 1 against 2 and kit 4 has hash CD against AB, so both
        // are Desatualizado. Kit 5 has hash "ab" against "AB" and is Atualizado, so case is
        // ignored. Kit 7 names a 3D kit but targets GK and is dropped.
        service.MarcarComoInstalado(config, Kit("2_home_3d.png"));
        service.MarcarComoInstalado(config, Kit("3_home_3d.png", versao: 1));
        service.MarcarComoInstalado(config, Kit("4_home_3d.png", hash: "CD"));
        service.MarcarComoInstalado(config, Kit("5_home_3d.png", hash: "ab"));
        // Registered directly under the bare file name instead of through MarcarComoInstalado, and
        // still expected to be Atualizado.
        config.RegistroDaPastaAtual()["6_home_3d.png"] = new KitInstalado { Versao = 2, Hash = "AB" };
        // Files exist on disk only for kits 3 to 6.
        foreach (var kit in kits.Skip(2).Take(4)) Escrever(CaminhoKitHelper.Resolver(pasta, kit)!);

        // The team id is the first character of the file name, so these ids only work for
        // one-digit names.
        var manifest = new Manifest { Times = kits.Select(k => new TimeManifest { Id = k.NomeArquivo[..1], Arquivos = [k] }).ToList() };
        var clubes = new ListaClubes { Clubes = { ["3"] = new ClubeInfo { Nome = "Tres" } } };
        var resultado = new ComparacaoService().Comparar(manifest, config, pasta, clubes);

        Assert.Equal(
        [
            ("1", StatusKit.Novo), ("2", StatusKit.Novo), ("3", StatusKit.Desatualizado),
            ("4", StatusKit.Desatualizado), ("5", StatusKit.Atualizado), ("6", StatusKit.Atualizado),
        ], resultado.Kits.Select(k => (k.TimeId, k.Status)));
        // The club info is attached by team id, and only team 3 has an entry.
        Assert.Equal("Tres", resultado.Kits[2].Clube?.Nome);
    }
}

public class CaminhoKitHelperTests
{
    private static Kit Kit(string nome, string pasta) => new() { PastaDestino = pasta, NomeArquivo = nome };

    [Fact]
    public void Resolver_PoeNaPastaDoClube_ERecusaOQueNaoBate()
    {
        using var t = new PastaTemp();
        var kits = t["Kits"];
        // The Portuguese country name "Inglaterra" must give the English folder "England".
        CaminhoKitHelper.DefinirClubes(new ListaClubes { Clubes = { ["10"] = new ClubeInfo { Nome = "Arsenal", Pais = "Inglaterra" } } });
        var certo = Path.Combine(kits, "3D", "Man", "England", "Arsenal", "10_home_3d.png");

        Assert.Equal(certo, CaminhoKitHelper.Resolver(kits, Kit("10_home_3d.png", "3D")));
        // A 3D name under GK, a path with "..", a lowercase "3d" folder and Bench all resolve to
        // null.
        Assert.Null(CaminhoKitHelper.Resolver(kits, Kit("10_home_3d.png", "GK")));
        Assert.Null(CaminhoKitHelper.Resolver(kits, Kit("../10_home_3d.png", "3D")));
        Assert.Null(CaminhoKitHelper.Resolver(kits, Kit("10_home_3d.png", "3d")));
        Assert.Null(CaminhoKitHelper.Resolver(kits, Kit("10_home_3d.png", "Bench")));

        // Clearing the list with null must still give the same path for club 10.
        CaminhoKitHelper.DefinirClubes(null);
        Assert.Equal(certo, CaminhoKitHelper.Resolver(kits, Kit("10_home_3d.png", "3D")));
    }

    [Fact]
    public void ReorganizarPastas_OrganizaComOsClubesDados()
    {
        using var t = new PastaTemp();
        var kits = t["Kits"];
        Escrever(Path.Combine(kits, "baixados/10_away_2d.png"));
        CaminhoKitHelper.DefinirClubes(new ListaClubes { Clubes = { ["10"] = new ClubeInfo { Nome = "Rangers", Pais = "Escócia" } } });

        // The call returns 1, and the Portuguese country "Escócia" gives the Scotland folder.
        Assert.Equal(1, CaminhoKitHelper.ReorganizarPastas(kits));
        Assert.Equal(["2D/Man/Scotland/Rangers/10_away_2d.png", "2D/Man/Scotland/Rangers/config.xml"], Arvore(kits));
    }

    [Fact]
    public void PastaGraphicsAPartirDoKits_SobeDaKits_MesmoComSeparadorNoFim()
    {
        var graphics = Path.Combine(Path.GetTempPath(), "graphics");

        // Going up from graphics/kits with a trailing separator gives graphics even though "kits"
        // is lowercase. A path that does not end in kits comes back unchanged.
        Assert.Equal(graphics, CaminhoKitHelper.PastaGraphicsAPartirDoKits(Path.Combine(graphics, "kits") + Path.DirectorySeparatorChar));
        Assert.Equal(graphics, CaminhoKitHelper.PastaGraphicsAPartirDoKits(graphics));
    }
}

public class TipoKitHelperTests
{
    [Fact]
    public void ParaTextoAmigavel()
    {
        // The type word is capitalised, with GK and 2D/3D in brackets. An unknown word such as
        // "fourth" stays lowercase.
        Assert.Equal("Home (GK, 3D)", TipoKitHelper.ParaTextoAmigavel("gk_home_3d"));
        Assert.Equal("Away (2D)", TipoKitHelper.ParaTextoAmigavel("away_2d"));
        Assert.Equal("Third (GK)", TipoKitHelper.ParaTextoAmigavel("gk_third"));
        Assert.Equal("fourth (2D)", TipoKitHelper.ParaTextoAmigavel("fourth_2d"));
    }
}
