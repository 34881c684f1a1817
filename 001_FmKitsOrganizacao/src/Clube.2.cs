namespace FmKits.Organizacao
{
    /// <summary>Clube ou selecao.</summary>
    public sealed class Clube
    {
        public string Nome { get; init; } = "";
        public string PaisIngles { get; init; } = "";
        /// Selecoes nao tem pais: ficam agrupadas a parte.
        public bool Selecao { get; init; }
    }
}
