/*
 * Builds interface labels for kits from their type code, marking goalkeeper kits and the 2D or 3D
 * format.
 */
namespace DorbeNo.Services
{
    // Converte o tipo interno do kit em um texto amigável para a interface.
    public static class TipoKitHelper
    {
        /// <summary>
        /// Strips a leading "gk_", then a trailing "_3d" or "_2d", with case-sensitive matching. So
        /// "gk_home_3d" becomes "Home (GK, 3D)" and "away" becomes "Away". Unknown names keep their
        /// text, so "fourth_2d" becomes "fourth (2D)".
        /// </summary>
        public static string ParaTextoAmigavel(string tipo)
        {
            var ehGoleiro = tipo.StartsWith("gk_");
            var semPrefixo = ehGoleiro ? tipo.Substring(3) : tipo;

            string nome, formato;
            if (semPrefixo.EndsWith("_3d"))
            {
                nome = semPrefixo.Substring(0, semPrefixo.Length - 3);
                formato = "3D";
            }
            else if (semPrefixo.EndsWith("_2d"))
            {
                nome = semPrefixo.Substring(0, semPrefixo.Length - 3);
                formato = "2D";
            }
            else
            {
                nome = semPrefixo;
                formato = "";
            }

            var rotuloNome = nome switch
            {
                "home" => "Home",
                "away" => "Away",
                "third" => "Third",
                _ => nome
            };

            if (ehGoleiro)
                return string.IsNullOrEmpty(formato) ? $"{rotuloNome} (GK)" : $"{rotuloNome} (GK, {formato})";

            return string.IsNullOrEmpty(formato) ? rotuloNome : $"{rotuloNome} ({formato})";
        }
    }
}
