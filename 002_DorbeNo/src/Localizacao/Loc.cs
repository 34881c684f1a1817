/*
 * The app's texts, one Portuguese table keyed by name. T formats a text with the app's culture
 * when it is given arguments and returns it untouched when not; TN picks the singular or the
 * plural form by a count and passes that count as {0}. An unknown key comes back as itself.
 */
using System.Globalization;

namespace FmKits.Localizacao;

/// <summary>
/// Texts are looked up with the dictionary's default comparer, which is ordinal and case-sensitive,
/// so "Main.titulo" will not find "main.titulo". The table is filled once, when the class is first
/// touched.
/// </summary>
public static class Loc
{
    /// <summary>
    /// The culture only changes how formatted placeholders come out. For example, a placeholder
    /// written as {0:N1} with 1.5 gives "1,5". Plain {0} with an int comes out the same in any
    /// culture.
    /// </summary>
    public static CultureInfo Cultura { get; } = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Chave -> texto. Os de contagem tem as formas ".um" e ".outros".</summary>
    private static readonly Dictionary<string, string> Textos = new()
    {
        ["comum.sim"] = "Sim",
        ["msg.naoAbriuPasta"] = "Não foi possível abrir a pasta.",
        ["geral.pastaInvalida"] = "Escolha uma pasta válida.",

        ["cores.semJogo"] = "Abra o jogo para atualizar as cores.",
        ["cores.versaoNaoSuportada"] = "O FM {0} não é suportado.",
        ["cores.pronto"] = "Jogo aberto: pronto para atualizar as cores.",
        ["cores.aplicando"] = "Aplicando as cores...",
        ["cores.ok"] = "{0} kits de {1} clubes atualizados ({2} clubes novos).",
        ["cores.semCores"] = "O catálogo ainda não tem cores para este jogo.",
        ["cores.semSave"] = "Nenhum jogo salvo encontrado: salve um jogo e tente de novo.",
        ["cores.erroDownload"] = "Não foi possível baixar as cores. Verifique a conexão.",
        ["cores.erro"] = "Não foi possível atualizar as cores. Veja o log.",

        ["cfg.obrigatorioTitulo"] = "Escolha a pasta do jogo",
        ["cfg.obrigatorioTexto"] = "O app precisa da pasta graphics do jogo para continuar.",
        ["cfg.dialogo"] = "Escolha a pasta graphics do jogo",
        ["cfg.semPasta"] = "Nenhuma pasta escolhida.",
        ["cfg.pastaSeraCriada"] = "A pasta do FM {0} ainda não existe: será criada ao salvar.",
        ["cfg.pastaNaoEncontrada"] = "Pasta não encontrada.",
        ["cfg.versaoForaDaLista"] = "O FM {0} não é suportado ({1}).",
        ["cfg.pastaValida.um"] = "Pasta válida: {0} kit.",
        ["cfg.pastaValida.outros"] = "Pasta válida: {0} kits.",
        ["cfg.pastaValidaVersao.um"] = "Pasta válida do FM {1}: {0} kit.",
        ["cfg.pastaValidaVersao.outros"] = "Pasta válida do FM {1}: {0} kits.",
        ["cfg.naoCriouKits"] = "Não foi possível criar a pasta Kits: {0}",
        ["cfg.naoSalvou"] = "Não foi possível salvar as configurações. Veja o log: {0}",
        ["cfg.naoSalvouTitulo"] = "Erro ao salvar",
        ["cfg.precisaPasta"] = "Sem a pasta do jogo o app não funciona. Sair do app?",

        ["main.titulo"] = "DorbeNo {0}",
        ["main.cores"] = "Cores",
        ["main.ajustes"] = "Settings",
        ["main.baixar"] = "Download",
        ["main.carregando"] = "Carregando o catálogo...",
        ["main.semManifest"] = "Não foi possível baixar a lista de kits do catálogo.",
        ["main.pendentes.um"] = "{0} kit para baixar.",
        ["main.pendentes.outros"] = "{0} kits para baixar.",
        ["main.baixando"] = "Baixando {0} de {1}: {2}",
        ["main.baixados"] = "Download concluído: {0} kits baixados, {1} com falha.",
        ["main.atualizacaoTitulo"] = "Atualização",
        ["main.atualizacao"] = "A versão {0} está disponível.\n\n{1}\n\nAtualizar agora?",
        ["main.atualizacaoFalhou"] = "Não foi possível baixar a atualização: {0}",
        ["status.Novo"] = "Novo",
        ["status.Desatualizado"] = "Desatualizado",
        ["status.Atualizado"] = "Atualizado",
    };

    public static string T(string chave, params object?[] args)
    {
        // When the key is missing, the key itself becomes the format string. So T("x.y", 3)
        // returns "x.y": it has no placeholder, and the 3 is dropped.
        var texto = Textos.TryGetValue(chave, out var t) ? t : chave;
        // A null or empty args array returns the text as stored, so literal braces survive. When
        // args are given, string.Format throws FormatException if the text names an index past the
        // last argument. For example, "cores.ok" needs three arguments.
        return args is { Length: > 0 } ? string.Format(Cultura, texto, args) : texto;
    }

    /// <summary>
    /// Only n == 1 takes the ".um" form; zero and negatives take ".outros". For example,
    /// TN("cfg.pastaValidaVersao", 3, 26) builds the args [3, 26] and returns "Pasta válida do FM
    /// 26: 3 kits.". TN("main.pendentes", 0) gives "0 kits para baixar.".
    /// </summary>
    public static string TN(string chave, int n, params object?[] args) =>
        T(chave + (n == 1 ? ".um" : ".outros"), [n, .. args]);
}
