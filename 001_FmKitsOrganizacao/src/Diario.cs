using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FmKits.Organizacao
{
    /// <summary>
    /// O que uma operacao aplicou, para o Desfazer voltar o estado que havia antes.
    /// </summary>
    public sealed class Diario
    {
        public bool Vazio => Movimentos.Count == 0 && Configs.Count == 0 && Criados.Count == 0;

        public DateTime Quando { get; set; } = DateTime.UtcNow;

        /// Arquivos movidos. Do to para o from ao desfazer.
        public List<Movimento> Movimentos { get; set; } = new();

        /// config.xml escritos, com o conteudo de antes (null se nao existia).
        public List<ConfigEscrito> Configs { get; set; } = new();

        /// Copias de escudo que a operacao criou do zero.
        public List<string> Criados { get; set; } = new();

        /// <summary>Volta o que a operacao mudou. Devolve o que nao deu para desfazer.</summary>
        public List<string> Desfazer()
        {
            var avisos = new List<string>();
            // Espelha o rastreio da operacao (File.Move e CriarPasta), para o log ser uma linha
            // por pasta criada ou arquivo movido tambem no sentido de volta.
            LogOperacoes.Log($"Undo: start ({Configs.Count} config.xml, {Movimentos.Count} moves, {Criados.Count} created files)");
            // config.xml na ordem inversa de gravacao.
            foreach (var c in Configs.AsEnumerable().Reverse())
            {
                try
                {
                    if (c.ConteudoAnterior == null)
                    {
                        if (File.Exists(c.Caminho)) File.Delete(c.Caminho);
                        LogOperacoes.Log("  undo: config.xml deleted (did not exist before): " + c.Caminho);
                    }
                    else
                    {
                        ConfigXml.GravarAtomico(c.Caminho, c.ConteudoAnterior);
                        LogOperacoes.Log("  undo: config.xml restored: " + c.Caminho);
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    avisos.Add(c.Caminho + ": " + e.Message);
                }
            }

            // Ao contrario: A→B e B→C desfaz voltando C→B antes de B→A, senao o arquivo ainda nao esta em B.
            foreach (var m in Movimentos.AsEnumerable().Reverse())
            {
                try
                {
                    if (!File.Exists(m.Para)) { avisos.Add(m.Para + ": no longer exists"); continue; }
                    if (File.Exists(m.De)) { avisos.Add(m.De + ": already exists, not restored"); continue; }
                    LogOperacoes.CriarPasta(Path.GetDirectoryName(m.De)!);
                    File.Move(m.Para, m.De);
                    LogOperacoes.Log("  undo: moved back: " + m.Para + " -> " + m.De);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    avisos.Add(m.De + ": " + e.Message);
                }
            }

            foreach (var f in Criados)
            {
                try { if (File.Exists(f)) File.Delete(f); LogOperacoes.Log("  undo: deleted created copy: " + f); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    avisos.Add(f + ": " + e.Message);
                }
            }
            // O que nao deu para desfazer vai para o log tambem, nao so para quem chamou.
            foreach (var a in avisos) LogOperacoes.Log("  undo warning: " + a);
            LogOperacoes.Log($"Undo: done ({avisos.Count} warning(s))");
            return avisos;
        }

        public sealed class Movimento
        {
            public string De { get; set; } = "";
            public string Para { get; set; } = "";
        }

        public sealed class ConfigEscrito
        {
            public string Caminho { get; set; } = "";
            /// null quando o arquivo nao existia antes e a operacao o criou.
            public string? ConteudoAnterior { get; set; }
        }
    }
}
