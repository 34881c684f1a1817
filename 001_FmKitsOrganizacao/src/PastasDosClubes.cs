using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FmKits.Organizacao
{
    /// <summary>
    /// A pasta de cada clube dentro de graphics/Kits: uma pasta por pais, selecoes a parte
    /// e dois clubes com o mesmo nome nunca na mesma pasta.
    /// </summary>
    public sealed class PastasDosClubes
    {
        private readonly Dictionary<string, string> _subpasta;

        public PastasDosClubes(IReadOnlyDictionary<string, Clube> clubes)
        {
            var bruto = new Dictionary<string, (string Pais, string Nome)>(clubes.Count);
            foreach (var kv in clubes)
            {
                var c = kv.Value;
                // Selecao fica a parte; clube sem pais vai para Other.
                string pais = c.Selecao ? Layout.NationalTeams : NomeSeguro(c.PaisIngles, Layout.Other);
                bruto[kv.Key] = (pais, NomeSeguro(c.Nome, kv.Key));
            }

            var contagem = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var (pais, nome) in bruto.Values)
            {
                string caminho = pais + "\\" + nome;
                contagem[caminho] = contagem.TryGetValue(caminho, out int n) ? n + 1 : 1;
            }

            _subpasta = new Dictionary<string, string>(bruto.Count);
            foreach (var kv in bruto)
            {
                var (pais, nome) = kv.Value;
                // Nome repetido na mesma pasta de pais vira "Nome (id)".
                bool repetido = contagem[pais + "\\" + nome] > 1;
                _subpasta[kv.Key] = Path.Combine(pais, repetido ? $"{nome} ({kv.Key})" : nome);
            }
        }

        /// Existe na tabela de clubes.
        public bool Conhece(string id) => _subpasta.ContainsKey(id);

        /// Pasta do clube relativa a graphics/Kits. Para quem nao conhece, Other/{id}.
        public string Subpasta(string id)
            => _subpasta.TryGetValue(id, out string sub) ? sub : Path.Combine(Layout.Other, id);

        /// Caminho inteiro com o que a pasta deveria ser, para comparar com a atual.
        public string CaminhoCerto(string pastaKits, string id, string tipo)
            => Path.Combine(pastaKits, RegraKit.PastaDoTipo(tipo), Subpasta(id), RegraKit.NomeArquivo(id, tipo));

        /// Limpa o nome antes de usar como pasta: tira caracteres invalidos e ponto ou espaco
        /// no fim; o que sobrar vazio vira a reserva.
        public static string NomeSeguro(string nome, string reserva)
        {
            char[] invalidos = Path.GetInvalidFileNameChars();
            string limpo = new(nome.Where(c => !invalidos.Contains(c)).ToArray());
            limpo = limpo.Trim().TrimEnd('.', ' ');
            return limpo.Length == 0 ? reserva : limpo;
        }
    }
}
