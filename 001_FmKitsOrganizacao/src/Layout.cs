using System;
using System.IO;

namespace FmKits.Organizacao
{
    /// <summary>
    /// Nomes das pastas e caminhos comuns do layout que a ferramenta constroi. Tudo relativo a graphics/.
    /// </summary>
    public static class Layout
    {
        public const string Kits = "Kits";
        public const string Leftovers = "Leftovers";
        public const string Duplicates = "Duplicates";
        public const string Unmapped = "Unmapped";
        public const string Replaced = "Replaced";
        public const string OldXml = "Old XML";
        public const string NationalTeams = "National Teams";
        public const string Other = "Other";
        public const string ConfigXml = "config.xml";
        public const string ConfigOld = "config.old.xml";

        public static readonly string[] Tipos = { "3D", "GK", "2D" };

        public static string PastaKits(string pastaGraphics) => Path.Combine(pastaGraphics, Kits);

        /// graphics/Kits/Leftovers
        public static string PastaLeftovers(string pastaKits) => Path.Combine(pastaKits, Leftovers);

        /// Sobe de <paramref name="pasta"/> ate achar uma pasta chamada graphics; null se nao tiver.
        public static string? AcharGraphics(string pasta)
        {
            for (var d = new DirectoryInfo(Path.GetFullPath(pasta)); d != null; d = d.Parent)
                if (d.Name.Equals("graphics", StringComparison.OrdinalIgnoreCase))
                    return d.FullName;
            return null;
        }

        /// Entende qualquer das duas coisas: o graphics/ do jogo ou o graphics/Kits que voce ja selecionou.
        public static string NormalizarPastaKits(string pasta)
        {
            string cru = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pasta));

            // Um graphics/ no caminho decide: a pasta de kits e sempre a dele.
            string? ancestralGraphics = AcharGraphics(cru);
            if (ancestralGraphics != null) return PastaKits(ancestralGraphics);

            string nome = Path.GetFileName(cru);
            return nome.Equals(Kits, StringComparison.OrdinalIgnoreCase)
                ? cru                                           // ja aponta para graphics/Kits
                : PastaKits(cru);                               // uma pasta graphics
        }

        public static bool Dentro(string caminho, string pasta)
        {
            string arquivo = Path.GetFullPath(caminho);
            string raiz = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pasta)) + Path.DirectorySeparatorChar;
            return arquivo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Caminho de destino que nao bate em arquivo nem pasta existente: acrescenta " (2)", " (3)"...
        /// antes da extensao ate achar um livre.
        /// </summary>
        public static string CaminhoLivre(string pasta, string nomeArquivo)
        {
            string nome = Path.GetFileNameWithoutExtension(nomeArquivo);
            string ext = Path.GetExtension(nomeArquivo);

            string caminho = Path.Combine(pasta, nomeArquivo);
            int n = 2;
            while (File.Exists(caminho) || Directory.Exists(caminho))
            {
                caminho = Path.Combine(pasta, $"{nome} ({n}){ext}");
                n++;
            }
            return caminho;
        }
    }
}
