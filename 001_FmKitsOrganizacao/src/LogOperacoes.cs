using System;
using System.IO;

namespace FmKits.Organizacao
{
    /// <summary>
    /// Trilha de tudo que as operacoes tocam em disco, para poder ser auditado depois.
    /// Ligado pelo chamador via <see cref="Saida"/>; sem ligacao as chamadas ficam mudas.
    /// </summary>
    public static class LogOperacoes
    {
        /// Destino das linhas do log; null deixa o log mudo.
        public static Action<string>? Saida { get; set; }

        /// <param name="mensagem">Linha pronta, sem tag de tempo: a hora e de quem liga.</param>
        public static void Log(string mensagem)
        {
            // O log nunca pode derrubar a operacao.
            try { Saida?.Invoke(mensagem); } catch { }
        }

        /// <summary>Cria <paramref name="pasta"/> se nao existia, e so ai loga: pasta que ja estava ali nao conta.</summary>
        public static void CriarPasta(string pasta)
        {
            if (Directory.Exists(pasta)) return;
            Directory.CreateDirectory(pasta);
            Log($"  folder created: {pasta}");
        }
    }
}
