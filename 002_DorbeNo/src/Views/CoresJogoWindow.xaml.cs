/*
 * Polls the game's colour status every two seconds and lets the user start a colour download.
 * Atualizar asks CoresJogoService for the situation and maps it to a message, a brush resource key
 * and whether the update button is enabled, with the last run's outcome shown above it. While a
 * download runs, _aplicando makes the timer ticks do nothing, so they don't overwrite the progress
 * text. Closing the window stops the timer and cancels the token passed to the download.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FmKits.Localizacao;
using FmKits.Organizacao;
using DorbeNo.Services;

namespace DorbeNo.Views;

/// <summary>
/// Janela do botao &quot;Cores&quot;: mostra a situacao das cores do jogo e um botao
/// &quot;Atualizar Cores&quot;, que baixa e aplica as novas cores.
/// </summary>
public partial class CoresJogoWindow : Window
{
    private const string UrlPlugin = "https://plugin.example/tools/in-game-plugin";

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly CancellationTokenSource _cancelar = new();

    /// <summary>
    /// True from the click until the download finishes, so Atualizar leaves the progress display
    /// alone.
    /// </summary>
    private bool _aplicando;
    /// <summary>
    /// Outcome of the last run; it stays on screen across ticks until the next click clears it.
    /// </summary>
    private string? _resultado;

    public CoresJogoWindow()
    {
        InitializeComponent();

        _timer.Tick += (_, _) => Atualizar();
        _timer.Start();
        Closed += (_, _) =>
        {
            _timer.Stop();
            _cancelar.Cancel();
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Close();
        };

        // First refresh runs at once so the status doesn't stay blank for the first two seconds.
        Atualizar();
    }

    private void Atualizar()
    {
        if (_aplicando) return;

        // The version is used only in the unsupported-version message; every other situation
        // counts as ready and enables the button.
        var (texto, cor, podeAtualizar) = CoresJogoService.VerSituacao(out var versao) switch
        {
            CoresJogoService.Situacao.SemJogo => (Loc.T("cores.semJogo"), "AppTextMuted", false),
            CoresJogoService.Situacao.VersaoNaoSuportada => (Loc.T("cores.versaoNaoSuportada", versao), "AppTextMuted", false),
            _ => (Loc.T("cores.pronto"), "AppVerdeDim", true),
        };

        Mostrar(_resultado != null ? _resultado + "\n" + texto : texto, cor, podeAtualizar);
    }

    private void Mostrar(string texto, string cor, bool podeAtualizar)
    {
        TextoSituacao.Text = texto;
        // The colour is a resource key, so a key that isn't defined makes FindResource throw.
        Indicador.Fill = (System.Windows.Media.Brush)FindResource(cor);
        BotaoAtualizar.IsEnabled = podeAtualizar;
    }

    /// <summary>Clubes que a Suite controla na versao do jogo atual — evita criar cor para os inativos.</summary>
    private static HashSet<int>? ClubesDaSuite()
    {
        try
        {
            CoresJogoService.VerSituacao(out var versao);
            var config = new ConfigService().Carregar();
            // Uses the folder set for the detected game version, or the general game folder when
            // no version was found; an empty folder yields null instead of a club set.
            var pasta = versao is int v ? config.PastaDaVersao(v) : config.PastaJogo;
            return string.IsNullOrEmpty(pasta) ? null : ColecaoSuite.ClubesLigados(pasta);
        }
        catch (Exception)
        {
            // sem a colecao, melhor criar cor a mais do que deixar um kit sem cor no jogo
            return null;
        }
    }

    private async void BotaoAtualizar_Click(object sender, RoutedEventArgs e)
    {
        // Set before any await so timer ticks can't replace the progress text.
        _aplicando = true;
        _resultado = null;
        Mostrar(Loc.T("cores.aplicando"), "AppAccent", false);

        // Created on the UI thread, so reports come back on it and may update the text; a report
        // of 0.42 shows as 42 percent.
        var progresso = new Progress<double>(p => TextoSituacao.Text = $"{Loc.T("cores.aplicando")} {p:P0}");
        try
        {
            var pasta = new ConfigService().Carregar().PastaJogo;
            // ClubesDaSuite runs before the download starts and may pass null.
            var resultado = await CoresJogoService.AtualizarAsync(progresso, _cancelar.Token, ClubesDaSuite(),
                VersoesFM.DaPasta(pasta));
            _resultado = "✓ " + string.Format(Loc.T("cores.ok"), resultado.Kits, resultado.Clubes, resultado.Criados);
        }
        catch (OperationCanceledException) when (_cancelar.IsCancellationRequested)
        {
            // The window is already closed, so the flag and status are not reset.
            return;
        }
        catch (CoresJogoService.SemJogoException)  { _resultado = Loc.T("cores.semJogo"); }
        catch (CoresJogoService.SemCoresException) { _resultado = Loc.T("cores.semCores"); }
        catch (CoresJogoService.SemSaveException)  { _resultado = Loc.T("cores.semSave"); }
        catch (CoresJogoService.VersaoNaoSuportadaException ex) { _resultado = Loc.T("cores.versaoNaoSuportada", ex.Versao); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // HttpClient reports timeouts as TaskCanceledException; a cancel caused by closing the
            // window was caught earlier.
            _resultado = Loc.T("cores.erroDownload");
        }
        catch (Exception ex)
        {
            // Only unexpected errors are logged; the known cases above just set a message.
            LogService.Registrar($"cores: {ex}");
            _resultado = Loc.T("cores.erro");
        }

        // Clearing the flag first lets Atualizar run, so the outcome appears above the current
        // status.
        _aplicando = false;
        Atualizar();
    }

    private void LinkPlugin_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // UseShellExecute hands the address to the system's default handler; if that fails,
            // the click does nothing.
            Process.Start(new ProcessStartInfo(UrlPlugin) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
        }
    }

    private void BarraTitulo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void BotaoFechar_Click(object sender, RoutedEventArgs e) => Close();
}
