/*
 * Runs the kit organiser over temporary folder trees and compares the sorted file list from Arvore
 * with the expected layout. Organizar builds an Organizador from a kits folder, the two fixed
 * clubs and an optional graphics folder, then runs it once. The cases cover several behaviours:
 * moving loose and xml-mapped kits into type/Man/country/club folders with a generated config.xml,
 * and a second run that changes nothing. They also cover duplicates and non-kit files sent to
 * Leftovers, protected folders left alone, an unreadable folder reported as a warning, foreign
 * config.xml files, undo through the journal, and club folder naming.
 */
using System.Runtime.Versioning;
using FmKits.Organizacao;
using static FmKits.Tests.Comum;

namespace FmKits.Tests;

public class OrganizadorTests
{
    /// <summary>
    /// Club 10 is filed under its English country name. Club 20 is flagged Selecao, and the
    /// expected layouts put it under "National Teams" instead of a country.
    /// </summary>
    private static readonly Dictionary<string, Clube> Clubes = new()
    {
        ["10"] = new Clube { Nome = "Arsenal", PaisIngles = "England" },
        ["20"] = new Clube { Nome = "Brasil", PaisIngles = "Brazil", Selecao = true },
    };

    private static Organizador.Resultado Organizar(string kits, string? graphics = null) =>
        new Organizador(kits, new PastasDosClubes(Clubes), new Organizador.Opcoes { PastaGraphics = graphics }).Executar();

    /// <summary>
    /// Builds a minimal config.xml whose maps list sends file "from" to game path "to". The extra
    /// argument adds further records inside the same list.
    /// </summary>
    private static string XmlDeKit(string from, string to, string extra = "") =>
        $"<record><list id=\"maps\"><record from=\"{from}\" to=\"{to}\"/>{extra}</list></record>";

    [Fact]
    public void Organizar_PoeCadaKitNaPastaDoClubeComConfigXml_ESegundaVezNadaMuda()
    {
        using var t = new PastaTemp();
        var kits = t["graphics/Kits"];
        Escrever(Path.Combine(kits, "solto/10_home_3d.png"));
        Escrever(Path.Combine(kits, "mapeado/camisa.png"));
        // The mapping points "camisa" at club 10's kits/away path. The file is expected to come
        // out as 10_away_2d.png, with the mapping xml retired to Leftovers/Old XML as
        // config.old.xml.
        Escrever(Path.Combine(kits, "mapeado/config.xml"), XmlDeKit("camisa", "graphics/pictures/team/10/kits/away"));
        Escrever(Path.Combine(kits, "20_gk_home_3d.png"));
        // Club 99 is not in Clubes, so it lands in Man/Other/99 with the id as its folder name.
        Escrever(Path.Combine(kits, "99_third_2d.png"));

        // NormalizarPastaKits turns the graphics folder into graphics/Kits, which is the same path
        // as kits.
        var r = Organizar(Layout.NormalizarPastaKits(t["graphics"]));

        Assert.True(r.MudouAlgo);
        Assert.Equal(
        [
            "2D/Man/England/Arsenal/10_away_2d.png", "2D/Man/England/Arsenal/config.xml",
            "2D/Man/Other/99/99_third_2d.png", "2D/Man/Other/99/config.xml",
            "3D/Man/England/Arsenal/10_home_3d.png", "3D/Man/England/Arsenal/config.xml",
            "GK/Man/National Teams/Brasil/20_gk_home_3d.png", "GK/Man/National Teams/Brasil/config.xml",
            "Leftovers/Old XML/Kits/mapeado/config.old.xml",
        ], Arvore(kits));
        Assert.Equal(ConfigXml.Gerar([("10", "home_3d")]), File.ReadAllText(Path.Combine(kits, "3D/Man/England/Arsenal/config.xml")));
        Assert.Equal(ConfigXml.Gerar([("99", "third_2d")]), File.ReadAllText(Path.Combine(kits, "2D/Man/Other/99/config.xml")));

        // A second run on the organised tree must find nothing to move. A non-empty journal here
        // would mean the layout the first run produced is not stable.
        var segunda = Organizar(kits);
        Assert.False(segunda.MudouAlgo);
        Assert.Empty(segunda.Diario.Movimentos);
    }

    [Fact]
    public void Duplicatas_NaoMapeados_EPastasAntigas_VaoParaLeftovers()
    {
        using var t = new PastaTemp();
        var kits = t["Kits"];
        // The timestamps decide which copy of a duplicate stays. For home, the copy already in the
        // club folder is older yet is kept, and the newer loose copy goes to Duplicates. For away,
        // both copies are loose, so the newer one ("novo") wins and the older one ("velho") goes
        // to Duplicates.
        var antigo = DateTime.UtcNow.AddDays(-2);
        Escrever(Path.Combine(kits, "3D/Man/England/Arsenal/10_home_3d.png"), "no lugar");
        File.SetLastWriteTimeUtc(Path.Combine(kits, "3D/Man/England/Arsenal/10_home_3d.png"), antigo);
        Escrever(Path.Combine(kits, "a/10_home_3d.png"), "copia nova");
        Escrever(Path.Combine(kits, "b/10_away_3d.png"), "velho");
        File.SetLastWriteTimeUtc(Path.Combine(kits, "b/10_away_3d.png"), antigo);
        Escrever(Path.Combine(kits, "c/10_away_3d.png"), "novo");
        // notas.txt is not a kit, so it goes to Leftovers/Unmapped and keeps its x/y path.
        Escrever(Path.Combine(kits, "x/y/notas.txt"));
        // Three legacy folders are expected to be absorbed into Leftovers. Old Kits content goes
        // to Replaced, Leftover Kits content goes to Duplicates, and a nested Leftovers folder is
        // flattened into the top one.
        Escrever(Path.Combine(kits, "Old Kits/ClubeX/a.png"));
        Escrever(Path.Combine(kits, "Leftover Kits/b.png"));
        Escrever(Path.Combine(kits, "z/Leftovers/c.png"));

        Organizar(kits);

        Assert.Equal(
        [
            "3D/Man/England/Arsenal/10_away_3d.png", "3D/Man/England/Arsenal/10_home_3d.png", "3D/Man/England/Arsenal/config.xml",
            "Leftovers/Duplicates/3D/Man/England/Arsenal/10_away_3d.png", "Leftovers/Duplicates/3D/Man/England/Arsenal/10_home_3d.png",
            "Leftovers/Duplicates/b.png", "Leftovers/Replaced/ClubeX/a.png", "Leftovers/Unmapped/x/y/notas.txt", "Leftovers/c.png",
        ], Arvore(kits));
        Assert.Equal("no lugar", File.ReadAllText(Path.Combine(kits, "3D/Man/England/Arsenal/10_home_3d.png")));
        Assert.Equal("novo", File.ReadAllText(Path.Combine(kits, "3D/Man/England/Arsenal/10_away_3d.png")));
        Assert.Equal("velho", File.ReadAllText(Path.Combine(kits, "Leftovers/Duplicates/3D/Man/England/Arsenal/10_away_3d.png")));
    }

    [Fact]
    public void KitsSuiteBenchEAlt_FicamIntactos_EAltAoLadoDoClubeSegueAPasta()
    {
        using var t = new PastaTemp();
        var kits = t["Kits"];
        // Files in KitsSuite and Bench look like club 10 kits but stay where they are, as does an
        // alt folder under an unrelated folder. solto/alt instead follows solto's kit into the
        // club folder.
        Escrever(Path.Combine(kits, "KitsSuite/Meu/10_home_3d.png"));
        Escrever(Path.Combine(kits, "KitsSuite/Meu/config.xml"), "<record/>");
        Escrever(Path.Combine(kits, "Bench/10_away_3d.png"));
        Escrever(Path.Combine(kits, "outra/alt/10_gk_home_3d.png"));
        Escrever(Path.Combine(kits, "solto/10_third_3d.png"));
        Escrever(Path.Combine(kits, "solto/alt/extra.png"));

        Organizar(kits);

        Assert.Equal(
        [
            "3D/Man/England/Arsenal/10_third_3d.png", "3D/Man/England/Arsenal/alt/extra.png", "3D/Man/England/Arsenal/config.xml",
            "Bench/10_away_3d.png", "KitsSuite/Meu/10_home_3d.png", "KitsSuite/Meu/config.xml", "outra/alt/10_gk_home_3d.png",
        ], Arvore(kits));
    }

    [Fact, UnsupportedOSPlatform("windows")]
    public void PastaIlegivel_ViraAviso_EARodadaVaiAteOFim()
    {
        using var t = new PastaTemp();
        var kits = t["Kits"];
        Escrever(Path.Combine(kits, "solto/10_home_3d.png"));
        var trancada = Path.Combine(kits, "3D/trancada");
        Directory.CreateDirectory(Path.Combine(trancada, "dentro"));
        // Removes every permission from 3D/trancada so that listing it fails while organising.
        File.SetUnixFileMode(trancada, UnixFileMode.None);

        var r = ComoUsuarioComum(() => Organizar(kits));
        // Permissions are restored before the assertions, so a failing assert still leaves a tree
        // that PastaTemp can delete.
        File.SetUnixFileMode(trancada, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The warning names the locked path, and the loose kit is still organised, so one bad
        // folder does not stop the run.
        Assert.Contains(r.Avisos, a => a.Contains(trancada));
        Assert.Equal(["3D/Man/England/Arsenal/10_home_3d.png", "3D/Man/England/Arsenal/config.xml"], Arvore(kits));
    }

    [Fact]
    public void ConfigXml_AlheioDentroDeKitsSeAposenta_EForaDeKitsGuardaOsOutrosRegistros()
    {
        using var t = new PastaTemp();
        var graphics = t["graphics"];
        var kits = Path.Combine(graphics, "Kits");
        // Inside Kits, a config.xml whose source file "nada" does not exist is retired to Old XML.
        Escrever(Path.Combine(kits, "velho/config.xml"), XmlDeKit("nada", "graphics/pictures/team/10/kits/home"));
        Escrever(Path.Combine(graphics, "faces/camisa.png"));
        var xmlFora = Path.Combine(graphics, "faces/config.xml");
        // Outside Kits, this config mixes a kit mapping with a portrait mapping. The kit record is
        // taken out, and camisa.png becomes club 10's home 3D kit. The portrait record stays in
        // place, and the untouched original is kept as config.old.xml.
        var original = XmlDeKit("camisa", "graphics/pictures/team/10/kit_textures/home",
            "<record from=\"rosto\" to=\"graphics/pictures/person/1/portrait\"/>");
        Escrever(xmlFora, original);

        var r = Organizar(kits, graphics);

        // One xml is retired (Kits/velho) and one is rewritten (faces).
        Assert.Equal(1, r.XmlAposentados);
        Assert.Equal(1, r.XmlReescritos);
        Assert.True(File.Exists(Path.Combine(kits, "Leftovers/Old XML/Kits/velho/config.old.xml")));
        Assert.True(File.Exists(Path.Combine(kits, "3D/Man/England/Arsenal/10_home_3d.png")));
        var registros = ConfigXml.Ler(xmlFora)!;
        Assert.Equal("rosto", Assert.Single(registros).From);
        Assert.Equal(original, File.ReadAllText(Path.Combine(kits, "Leftovers/Old XML/faces/config.old.xml")));
    }

    [Fact]
    public void Desfazer_VoltaArquivosEConfigs_ApagaCopias_EContaOQueNaoVoltou()
    {
        using var t = new PastaTemp();
        var graphics = t["graphics"];
        var kits = Path.Combine(graphics, "Kits");
        Escrever(Path.Combine(kits, "solto/10_home_3d.png"), "casa");
        Escrever(Path.Combine(kits, "solto/10_away_3d.png"), "fora");
        Escrever(Path.Combine(graphics, "faces/camisa.png"), "camisa");
        var original = XmlDeKit("camisa", "graphics/pictures/team/10/kits/home",
            "<record from=\"rosto\" to=\"graphics/pictures/person/1/portrait\"/>");
        Escrever(Path.Combine(graphics, "faces/config.xml"), original);
        // Snapshot of the whole graphics tree before organising, used to check what undo restores.
        var antes = Arvore(graphics);

        var diario = Organizar(kits, graphics).Diario;
        // Deleting one organised file makes its move impossible to reverse. Desfazer must report
        // exactly that one problem and still restore everything else.
        File.Delete(Path.Combine(kits, "3D/Man/England/Arsenal/10_away_3d.png"));
        var problemas = diario.Desfazer();

        Assert.Contains("no longer exists", Assert.Single(problemas));
        // Apart from the deleted away kit, the tree matches the snapshot. This includes the
        // original faces/config.xml and solto's own home kit ("casa"), which the mapped camisa
        // copy did not overwrite.
        Assert.Equal(antes.Where(a => a != "Kits/solto/10_away_3d.png"), Arvore(graphics));
        Assert.Equal(original, File.ReadAllText(Path.Combine(graphics, "faces/config.xml")));
        Assert.Equal("casa", File.ReadAllText(Path.Combine(kits, "solto/10_home_3d.png")));
    }

    [Fact]
    public void NomesDasPastas_ColisaoNoPaisGanhaId_ENomeSeguroLimpa()
    {
        var pastas = new PastasDosClubes(new Dictionary<string, Clube>
        {
            ["1"] = new Clube { Nome = "Arsenal", PaisIngles = "England" },
            ["2"] = new Clube { Nome = "ARSENAL", PaisIngles = "England" },
            ["3"] = new Clube { Nome = "Arsenal", PaisIngles = "Scotland" },
            ["4"] = new Clube { Nome = "...", PaisIngles = "" },
        });

        // Two names equal apart from case in the same country each get their id appended, while
        // the same name in another country stays plain. An empty country goes to Other, and a name
        // of only dots falls back to the id.
        Assert.Equal(Path.Combine("Man", "England", "Arsenal (1)"), pastas.Subpasta("1"));
        Assert.Equal(Path.Combine("Man", "England", "ARSENAL (2)"), pastas.Subpasta("2"));
        Assert.Equal(Path.Combine("Man", "Scotland", "Arsenal"), pastas.Subpasta("3"));
        Assert.Equal(Path.Combine("Man", "Other", "4"), pastas.Subpasta("4"));
        // The slash is dropped and the trailing dots and spaces are trimmed. "x" is only the
        // fallback for a name that would end up empty.
        Assert.Equal("AC Milan", PastasDosClubes.NomeSeguro("A/C Milan. .", "x"));
    }
}
