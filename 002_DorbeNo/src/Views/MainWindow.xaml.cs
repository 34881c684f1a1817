/*
 * The main window: the catalogue's kits for the chosen game, each with its club, type and status,
 * and a Download button for the ones that are new or outdated. Loading fetches the club list,
 * reorganizes the Kits folder with it, then compares the manifest with the install record.
 * Downloading records each success, saves, reorganizes again (writing each club folder's
 * config.xml) and reloads the list. Once loaded it also checks for an update of the app itself.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FmKits.Localizacao;
using DorbeNo.Models;
using DorbeNo.Services;

namespace DorbeNo.Views;

public partial class MainWindow : Window
{
    readonly ConfigService _configService = new();
    readonly DownloadService _downloadService = new();
    /// <summary>Cancelado quando a janela fecha: para os downloads em curso.</summary>
    readonly CancellationTokenSource _cancelar = new();
    ConfigLocal _config = new();
    List<KitComparado> _kits = [];

    public MainWindow()
    {
        InitializeComponent();
        TextoTitulo.Text = Loc.T("main.titulo", AtualizacaoService.TextoVersaoAtual);
        BotaoCores.Content = Loc.T("main.cores");
        BotaoAjustes.Content = Loc.T("main.ajustes");
        BotaoBaixar.Content = Loc.T("main.baixar");

        Closed += (_, _) => _cancelar.Cancel();
        Loaded += async (_, _) => await Task.WhenAll(CarregarListaAsync(), VerificarAtualizacaoAsync());
    }

    private async Task CarregarListaAsync()
    {
        BotaoBaixar.IsEnabled = false;
        TextoStatus.Text = Loc.T("main.carregando");
        _config = _configService.Carregar();
        var jogo = _config.CatalogoAtual;
        var pasta = _config.PastaJogo;

        // Sem a lista de clubes as pastas nao tem nome: ela vem antes de reorganizar.
        var clubes = await new ClubesService().BuscarClubesAsync(jogo);
        CaminhoKitHelper.DefinirClubes(clubes);
        await Task.Run(() => CaminhoKitHelper.ReorganizarPastas(pasta));

        Manifest? manifest;
        try
        {
            manifest = await HttpCliente.Instance.GetFromJsonAsync<Manifest>(CatalogoDoJogo.Api(jogo) + "/manifest", _cancelar.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            LogService.Registrar($"Could not fetch the manifest: {ex.Message}");
            manifest = null;
        }

        if (manifest is null)
        {
            _kits = [];
            ListaKits.ItemsSource = null;
            TextoStatus.Text = Loc.T("main.semManifest");
            return;
        }

        _kits = new ComparacaoService().Comparar(manifest, _config, pasta, clubes).Kits;
        ListaKits.ItemsSource = _kits.Select(k => new LinhaKit(k)).ToList();
        var pendentes = _kits.Count(k => k.Status != StatusKit.Atualizado);
        TextoStatus.Text = Loc.TN("main.pendentes", pendentes);
        BotaoBaixar.IsEnabled = pendentes > 0;
    }

    private async void BotaoBaixar_Click(object sender, RoutedEventArgs e)
    {
        BotaoBaixar.IsEnabled = false;
        BotaoAjustes.IsEnabled = false;
        var pendentes = _kits.Where(k => k.Status != StatusKit.Atualizado).Select(k => k.Kit).ToList();
        int baixados = 0, falhas = 0;
        var progresso = new Progress<ProgressoLote>(p =>
        {
            Progresso.Value = p.Fracao;
            TextoStatus.Text = Loc.T("main.baixando", p.Concluidos, p.Total, p.ArquivoAtual);
        });

        var cancelado = await _downloadService.BaixarVariosAsync(pendentes, _config.PastaJogo, (kit, resultado) =>
        {
            if (resultado.Sucesso)
            {
                _configService.MarcarComoInstalado(_config, kit);
                baixados++;
            }
            else falhas++;
        }, progresso, _cancelar.Token);

        // O que ja chegou fica registrado, mesmo com a janela fechando.
        _configService.SalvarMesclando(_config);
        if (cancelado) return;

        var pasta = _config.PastaJogo;
        await Task.Run(() => CaminhoKitHelper.ReorganizarPastas(pasta));
        CaixaMensagem.MostrarComPasta(Loc.T("main.baixados", baixados, falhas), null, pasta);
        BotaoAjustes.IsEnabled = true;
        await CarregarListaAsync();
    }

    private async Task VerificarAtualizacaoAsync()
    {
        var info = await AtualizacaoService.VerificarAsync(_cancelar.Token);
        if (info is not { PodeInstalar: true } || !AtualizacaoService.PodeSeAtualizar) return;
        if (!CaixaMensagem.Perguntar(Loc.T("main.atualizacao", info.Versao, info.Notas), Loc.T("main.atualizacaoTitulo"))) return;

        try
        {
            await AtualizacaoService.BaixarAsync(info, new Progress<double>(p => Progresso.Value = p), _cancelar.Token);
            AtualizacaoService.InstalarEReabrir();
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException) when (_cancelar.IsCancellationRequested)
        {
            // janela fechada no meio do download
        }
        catch (Exception ex)
        {
            LogService.Registrar($"Update {info.Versao} failed: {ex.Message}");
            CaixaMensagem.Mostrar(Loc.T("main.atualizacaoFalhou", ex.Message));
        }
    }

    private void BotaoCores_Click(object sender, RoutedEventArgs e) => new CoresJogoWindow { Owner = this }.ShowDialog();

    private async void BotaoAjustes_Click(object sender, RoutedEventArgs e)
    {
        new SettingsWindow { Owner = this }.ShowDialog();
        // A pasta ou o catalogo podem ter mudado.
        await CarregarListaAsync();
    }

    private void BarraTitulo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void BotaoFechar_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Uma linha da lista; o escudo chega depois, de qualquer thread.</summary>
    public sealed class LinhaKit : INotifyPropertyChanged
    {
        public LinhaKit(KitComparado kit)
        {
            Nome = kit.Clube?.Nome ?? kit.TimeId;
            Tipo = TipoKitHelper.ParaTextoAmigavel(kit.Kit.Tipo);
            Status = Loc.T("status." + kit.Status);
            EscudoService.Carregar(kit.TimeId, imagem => Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                Escudo = imagem;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Escudo)));
            }));
        }

        public string Nome { get; }
        public string Tipo { get; }
        public string Status { get; }
        public ImageSource? Escudo { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
