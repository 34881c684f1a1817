/*
 * Covers the pure rules behind the organiser. These are parsing kit file names and game
 * destination paths, reading the game version from folder names and executable version strings,
 * and normalising the kits folder. They also include deciding which paths must not be touched,
 * picking a free file name, the Leftovers helpers, and finding club ids linked by KitsSuite
 * folders. Most checks compare return values, and the filesystem ones build small trees under
 * PastaTemp.
 */
using FmKits.Organizacao;
using static FmKits.Tests.Comum;

namespace FmKits.Tests;

public class RegrasTests
{
    [Fact]
    public void RegraKit_LeNomesEDestinos_IdaEVolta()
    {
        // Parsing ignores case and lowercases the type, for example "456_GK_Away_3D.PNG" → ("456",
        // "gk_away_3d").
        Assert.Equal(("456", "gk_away_3d"), RegraKit.LerNome("456_GK_Away_3D.PNG"));
        // Rejected names: a non-numeric or missing id, a jpg extension, the unknown kit "fourth"
        // and a missing underscore.
        Assert.All(["x1_home_3d.png", "10_home_3d.jpg", "_home_3d.png", "10_fourth_3d.png", "10home.png"],
            nome => Assert.Null(RegraKit.LerNome(nome)));

        // For every type in TiposArquivo, LerDestino undoes DestinoNoJogo.
        Assert.All(RegraKit.TiposArquivo, tipo => Assert.Equal(("77", tipo), RegraKit.LerDestino(RegraKit.DestinoNoJogo("77", tipo))));
        // Backslashes, mixed case and a trailing space are accepted, and kit_textures/GK_Home
        // reads as gk_home_3d.
        Assert.Equal(("77", "gk_home_3d"), RegraKit.LerDestino(@"graphics\pictures\team\77\kit_textures\GK_Home "));
        Assert.Null(RegraKit.LerDestino("graphics/pictures/person/1/portrait"));
        // An extra segment after the kit name makes the path unreadable.
        Assert.Null(RegraKit.LerDestino("graphics/pictures/team/7/kits/home/extra"));
        // Building a destination for an unknown type throws ArgumentException, unlike LerNome,
        // which returns null.
        Assert.Throws<ArgumentException>(() => RegraKit.DestinoNoJogo("7", "fourth_3d"));
    }

    [Fact]
    public void VersoesFM_DaPastaEDoExe()
    {
        Assert.Equal(26, VersoesFM.DaPasta(@"C:\Games\Football Manager 26\fm.exe"));
        // Both 26 and 27 appear in this path, and the expected result is 27. A three-digit number
        // is not read as a version.
        Assert.Equal(27, VersoesFM.DaPasta("/a/FootballManager26/b/Football Manager 27/graphics"));
        Assert.Null(VersoesFM.DaPasta("/a/Football Manager 260"));
        Assert.Null(VersoesFM.DaPasta(" "));

        // Two digits after "fm" give the version, while a letter before "fm" or a third digit
        // after it gives null.
        Assert.Equal(27, VersoesFM.DaVersaoDoExe("1.0-fm27"));
        Assert.Null(VersoesFM.DaVersaoDoExe("xfm26"));
        Assert.Null(VersoesFM.DaVersaoDoExe("fm261"));
        Assert.Null(VersoesFM.DaVersaoDoExe(null));
    }

    [Fact]
    public void Layout_NormalizaIntocavelECaminhoLivre()
    {
        using var t = new PastaTemp();
        // A trailing Man/ is cut back to Kits, and a folder not named Kits gets Kits appended.
        // Kits2 does not count as Kits.
        Assert.Equal(t["graphics/Kits"], Layout.NormalizarPastaKits(t["graphics/Kits/Man/"]));
        Assert.Equal(t["jogo/Kits"], Layout.NormalizarPastaKits(t["jogo"]));
        Assert.Equal(t["jogo/Kits"], Layout.NormalizarPastaKits(t["jogo/Kits"]));
        Assert.Equal(t["jogo/Kits2/Kits"], Layout.NormalizarPastaKits(t["jogo/Kits2"]));

        var kits = t["Kits"];
        Escrever(Path.Combine(kits, "KitsSuite"));
        // Under kits, anything inside KitsSuite, bench (in any case) or an alt folder is
        // protected. The KitsSuite entry itself, a file straight under 3D/Man and paths outside
        // kits are not.
        Assert.True(Layout.Intocavel(Path.Combine(kits, "KitsSuite/Meu/1_home_3d.png"), kits));
        Assert.True(Layout.Intocavel(Path.Combine(kits, "bench/1_home_3d.png"), kits));
        Assert.True(Layout.Intocavel(Path.Combine(kits, "3D/Man/England/ALT/x.png"), kits));
        Assert.False(Layout.Intocavel(Path.Combine(kits, "KitsSuite"), kits));
        Assert.False(Layout.Intocavel(Path.Combine(kits, "3D/Man/x.png"), kits));
        Assert.False(Layout.Intocavel(t["KitsSuite/x.png"], kits));

        // A free name is returned as is. Otherwise numbered names are tried, and a directory also
        // counts as taken: with 1.png and a folder "1 (2).png" present, the result is "1 (3).png".
        Assert.Equal(Path.Combine(kits, "1.png"), Layout.CaminhoLivre(kits, "1.png"));
        Escrever(Path.Combine(kits, "1.png"));
        Directory.CreateDirectory(Path.Combine(kits, "1 (2).png"));
        Assert.Equal(Path.Combine(kits, "1 (3).png"), Layout.CaminhoLivre(kits, "1.png"));
    }

    [Fact]
    public void Sobras_TrazAltGuardaSubstituidoEXmlAntigo()
    {
        using var t = new PastaTemp();
        var kits = t["graphics/Kits"];
        var nova = Path.Combine(kits, "3D/Man/England/Arsenal");
        Escrever(Path.Combine(nova, "10_away_3d.png"));
        Escrever(Path.Combine(kits, "3D/velha/10_home_3d.png"));
        Escrever(Path.Combine(kits, "3D/velha/alt/sub/x.png"));
        Escrever(Path.Combine(kits, "3D/alt/solta.png"));

        // velha holds a club 10 kit, as nova does, so its alt tree moves under nova and the call
        // returns 1. The alt folder directly under 3D has no kit beside it and stays.
        Assert.Equal(1, Sobras.TrazerAlt(kits, [nova]));
        Assert.True(File.Exists(Path.Combine(nova, "alt/sub/x.png")));
        Assert.False(Directory.Exists(Path.Combine(kits, "3D/velha/alt")));
        Assert.True(File.Exists(Path.Combine(kits, "3D/alt/solta.png")));

        // A replaced file keeps its path relative to kits under Leftovers/Replaced. A file outside
        // kits lands straight under Replaced, and a second call returns null because the file is
        // already gone.
        Assert.Equal(Path.Combine(kits, "Leftovers/Replaced/3D/Man/England/Arsenal/10_away_3d.png"),
            Sobras.GuardarSubstituido(kits, Path.Combine(nova, "10_away_3d.png")));
        Escrever(t["fora/1.png"]);
        Assert.Equal(Path.Combine(kits, "Leftovers/Replaced/1.png"), Sobras.GuardarSubstituido(kits, t["fora/1.png"]));
        Assert.Null(Sobras.GuardarSubstituido(kits, t["fora/1.png"]));

        // A config.xml under graphics is moved to Kits/Leftovers/Old XML with its path relative to
        // graphics. One with no graphics folder above it is renamed in place to config.old.xml.
        Escrever(t["graphics/faces/config.xml"]);
        Assert.Equal(Path.Combine(kits, "Leftovers/Old XML/faces/config.old.xml"), Sobras.GuardarXmlAntigo(t["graphics/faces/config.xml"]));
        Escrever(t["solto/config.xml"]);
        Assert.Equal(t["solto/config.old.xml"], Sobras.GuardarXmlAntigo(t["solto/config.xml"]));
    }

    [Fact]
    public void ColecaoSuite_SoPastasComConfigXmlContam()
    {
        using var t = new PastaTemp();
        var kits = t["Kits"];
        // A kits folder that has no KitsSuite gives no clubs.
        Assert.Empty(ColecaoSuite.ClubesLigados(kits));

        Escrever(Path.Combine(kits, "KitsSuite/A/config.xml"), "<record/>");
        Escrever(Path.Combine(kits, "KitsSuite/A/10_home_3d.png"));
        Escrever(Path.Combine(kits, "KitsSuite/A/11_away_2d.png"));
        Escrever(Path.Combine(kits, "KitsSuite/B/12_home_3d.png"));

        // Only folder A has a config.xml, so its clubs 10 and 11 count, while B's club 12 does
        // not.
        Assert.Equal([10, 11], ColecaoSuite.ClubesLigados(kits).Order());
    }
}
