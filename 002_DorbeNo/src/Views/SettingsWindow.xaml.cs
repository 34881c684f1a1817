/*
 * Lets the user choose the game's graphics folder and a catalogue (26 or 27), shows a coloured
 * status with a kit file count, and on save stores the kits subfolder and catalogue in the local
 * config. All handlers share _caminhoSelecionado: loading, the version chips and the folder dialog
 * set it, then call SeguirCatalogoDaPasta before AtualizarStatusPasta so the radio and status
 * follow the new path. Save checks the path, creates the kits folder and writes the config. Only
 * after a successful write does it set _salvouComSucesso, which OnClosing reads to decide whether
 * a mandatory window may close without ending the app.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FmKits.Localizacao;
using FmKits.Organizacao;
using DorbeNo.Models;
using DorbeNo.Services;

namespace DorbeNo.Views;

/// <summary>
/// Configuration window (folder, version list and catalog). If it opens because the
/// game folder is missing, it is mandatory: the app won't proceed without a valid folder.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Built once from hex strings and shared by every window: green means usable or creatable,
    /// grey means nothing chosen, orange means missing folder or unsupported version.
    /// </summary>
    static readonly SolidColorBrush CorPontoVerde  = (SolidColorBrush)new BrushConverter().ConvertFrom("#3DDC84")!;
    static readonly SolidColorBrush CorPontoCinza  = (SolidColorBrush)new BrushConverter().ConvertFrom("#666666")!;
    static readonly SolidColorBrush CorPontoLaranja = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF9800")!;

    readonly ConfigService _configService = new();
    /// <summary>
    /// Set once in the constructor; together with _salvouComSucesso it decides in OnClosing whether
    /// closing shuts the whole app down.
    /// </summary>
    readonly bool _obrigatorio;
    /// <summary>
    /// Holds the graphics folder, not the kits folder; empty means nothing chosen, and Save refuses
    /// it.
    /// </summary>
    string _caminhoSelecionado = "";
    bool _salvouComSucesso;

    public SettingsWindow(bool obrigatorio = false)
    {
        InitializeComponent();

        _obrigatorio = obrigatorio;
        if (_obrigatorio)
        {
            // Mandatory mode only changes the texts here; the rule that blocks closing lives in
            // OnClosing.
            TextoTitulo.Text = Loc.T("cfg.obrigatorioTitulo").ToUpper(Loc.Cultura);
            TextoSubtitulo.Text = Loc.T("cfg.obrigatorioTexto");
        }

        // Runs after InitializeComponent because it writes straight into the named controls.
        CarregarConfigAtual();
    }

    // =================================================================
    // WINDOW BEHAVIOR
    // =================================================================

    private void BarraTitulo_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held, hence the state check.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void BotaoFechar_Click(object sender, RoutedEventArgs e) => Close();

    // =================================================================
    // LOAD CURRENT CONFIGURATION
    // =================================================================

    private void CarregarConfigAtual()
    {
        // The saved PastaJogo is the kits folder written by Save, so it is converted back to its
        // graphics base before being shown.
        ConfigLocal config = _configService.Carregar();

        if (!string.IsNullOrEmpty(config.PastaJogo))
        {
            // Config.json always stores the kits folder; show the base one (the same
            // app works for different games swapping bases).
            _caminhoSelecionado = CaminhoKitHelper.PastaGraphicsAPartirDoKits(config.PastaJogo);
            CaixaCaminho.Text = _caminhoSelecionado;
        }
        else if (VersoesFM.Detectadas() is { Count: > 0 } detectadas)
        {
            // First time opening: pre-fill with the game already present on the PC
            _caminhoSelecionado = VersoesFM.PastaGraphics(detectadas[0]);
            CaixaCaminho.Text = _caminhoSelecionado;
        }

        // With no saved folder and no known saved catalog, the catalog follows the
        // version of the pre-filled folder.
        MarcarCatalogo(config.CatalogoAtual);
        // Only on a first run with no valid saved catalogue does the folder's version override it;
        // otherwise the saved choice stands.
        if (string.IsNullOrEmpty(config.PastaJogo) && !CatalogoDoJogo.Existe(config.Catalogo))
            SeguirCatalogoDaPasta();

        MontarAtalhosVersoes();
        AtualizarStatusPasta();
    }

    // =================================================================
    // CATALOG
    // =================================================================

    void MarcarCatalogo(int jogo)
    {
        // Both radios are assigned explicitly so a stale check never survives a change of value.
        RadioCatalogo27.IsChecked = jogo == CatalogoDoJogo.Fm27;
        RadioCatalogo26.IsChecked = jogo == CatalogoDoJogo.Fm26;
    }

    /// <summary>Catalog the user chose: 26 when the 26 radio is checked, otherwise 27.</summary>
    int CatalogoMarcado => RadioCatalogo26.IsChecked == true ? CatalogoDoJogo.Fm26 : CatalogoDoJogo.Fm27;

    /// <summary>Sets the radio to the version of the current folder.</summary>
    void SeguirCatalogoDaPasta()
    {
        // A folder with no detectable version, or a version with no catalogue, leaves the radio as
        // it was.
        if (VersoesFM.DaPasta(_caminhoSelecionado) is { } jogo && CatalogoDoJogo.Existe(jogo))
            MarcarCatalogo(jogo);
    }

    /// <summary>
    /// One shortcut per FM installation the PC has. Hidden when there is only one.
    /// </summary>
    void MontarAtalhosVersoes()
    {
        List<int> versoes = VersoesFM.Detectadas();
        // Zero or one installation hides the panel; Clear lets the list be rebuilt without
        // duplicate buttons.
        PainelVersoes.Visibility = versoes.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ListaVersoes.Children.Clear();

        foreach (int versao in versoes)
        {
            Button botao = new()
            {
                Content = $"FM {versao}",
                Style = (Style)FindResource("BotaoChip"),
                Height = 28,
                Margin = new Thickness(0, 0, 6, 0)
            };
            // foreach gives each iteration its own versao, so every button keeps its own version
            // rather than the last one.
            botao.Click += (_, _) =>
            {
                _caminhoSelecionado = VersoesFM.PastaGraphics(versao);
                CaixaCaminho.Text = _caminhoSelecionado;
                SeguirCatalogoDaPasta();
                AtualizarStatusPasta();
            };
            ListaVersoes.Children.Add(botao);
        }
    }

    /// <summary>
    /// True when the folder is missing but could be the user's graphics folder:
    /// it matched a known version's path and FM is installed at its base. The save
    /// creates it on the spot (FM ships with folders marked "not visible" never created).
    /// </summary>
    private static bool GraphicsACriar(string caminho)
    {
        // An existing folder is never reported as "to create", so callers fall through to the
        // normal checks.
        if (Directory.Exists(caminho))
            return false;
        // All three must hold: the path maps to a known version, its last segment is "graphics" in
        // any case (trimming makes "...\graphics\" yield "graphics"), and its parent folder
        // already exists.
        return VersoesFM.DaPasta(caminho).HasValue
            && Path.GetFileName(Path.TrimEndingDirectorySeparator(caminho)).Equals("graphics", StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(caminho)));
    }

    // =================================================================
    // FOLDER SELECTION
    // =================================================================

    private void BotaoSelecionar_Click(object sender, RoutedEventArgs e)
    {
        // An empty InitialDirectory lets the dialog pick its own start when the current path is
        // gone.
        OpenFolderDialog dialogo = new()
        {
            Title = Loc.T("cfg.dialogo"),
            InitialDirectory = Directory.Exists(_caminhoSelecionado) ? _caminhoSelecionado : ""
        };

        if (dialogo.ShowDialog(this) == true)
        {
            // Any folder is accepted here; AtualizarStatusPasta and Save do the checking.
            _caminhoSelecionado = dialogo.FolderName;
            CaixaCaminho.Text = _caminhoSelecionado;
            SeguirCatalogoDaPasta();
            AtualizarStatusPasta();
        }
    }

    /// <summary>
    /// The order matters: empty, then creatable (green though missing, so it must come before the
    /// existence test), then missing, then a version outside VersoesFM.Todas, and only then a file
    /// count.
    /// </summary>
    void AtualizarStatusPasta()
    {
        if (string.IsNullOrEmpty(_caminhoSelecionado))
        {
            PontoStatus.Fill = CorPontoCinza;
            TextoStatus.Text = Loc.T("cfg.semPasta");
            return;
        }

        int? versao = VersoesFM.DaPasta(_caminhoSelecionado);

        if (GraphicsACriar(_caminhoSelecionado))
        {
            PontoStatus.Fill = CorPontoVerde;
            // versao is non-null here because GraphicsACriar only returns true when DaPasta has a
            // value.
            TextoStatus.Text = Loc.T("cfg.pastaSeraCriada", versao!);
            return;
        }

        if (!Directory.Exists(_caminhoSelecionado))
        {
            PontoStatus.Fill = CorPontoLaranja;
            TextoStatus.Text = Loc.T("cfg.pastaNaoEncontrada");
            return;
        }

        // A folder with no detected version skips this check and is reported valid without a
        // version number.
        if (versao is int versaoDetectada && !VersoesFM.Todas.Contains(versaoDetectada))
        {
            PontoStatus.Fill = CorPontoLaranja;
            TextoStatus.Text = Loc.T("cfg.versaoForaDaLista",
                versaoDetectada, string.Join(" / ", VersoesFM.Todas.Select(v => $"FM {v}")));
            return;
        }

        string pastaKits = CaminhoKitHelper.PastaKits(_caminhoSelecionado);
        // Counts inside the kits folder derived from the graphics folder, not in the graphics
        // folder itself.
        int totalArquivos = ContarArquivosDeKit(pastaKits);
        PontoStatus.Fill = CorPontoVerde;
        TextoStatus.Text = versao is int versaoJogo
            ? Loc.TN("cfg.pastaValidaVersao", totalArquivos, versaoJogo)
            : Loc.TN("cfg.pastaValida", totalArquivos);
    }

    private int ContarArquivosDeKit(string pastaBase)
    {
        // Only the three type subfolders are searched, recursively; missing ones add nothing, so a
        // new kits folder reports 0.
        int total = 0;

        foreach (string subpasta in Layout.Tipos)
        {
            string caminho = Path.Combine(pastaBase, subpasta);
            if (Directory.Exists(caminho))
                total += Directory.GetFiles(caminho, "*.png", SearchOption.AllDirectories).Length;
        }

        return total;
    }

    // =================================================================
    // SAVE
    // =================================================================

    private void BotaoSalvar_Click(object sender, RoutedEventArgs e)
    {
        // Accepts the same folders the status marks green: existing, or missing but creatable.
        if (string.IsNullOrEmpty(_caminhoSelecionado) ||
            (!Directory.Exists(_caminhoSelecionado) && !GraphicsACriar(_caminhoSelecionado)))
        {
            CaixaMensagem.Mostrar(Loc.T("geral.pastaInvalida"));
            return;
        }

        string pastaKits = CaminhoKitHelper.PastaKits(_caminhoSelecionado);
        // CreateDirectory also creates a missing graphics folder and its parents, and does nothing
        // when they exist; this is where a creatable folder comes into being.
        try { Directory.CreateDirectory(pastaKits); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CaixaMensagem.Mostrar(Loc.T("cfg.naoCriouKits", ex.Message));
            return;
        }

        // Reloaded from disk so settings this window doesn't show are kept; only PastaJogo and
        // Catalogo are replaced.
        ConfigLocal config = _configService.Carregar();
        // Read before Catalogo is overwritten so the change can be detected after saving.
        int catalogoAntes = config.CatalogoAtual;
        config.PastaJogo = pastaKits;
        config.Catalogo = CatalogoMarcado;

        // If it can't be written (read-only folder, missing permissions), don't close
        // pretending to have saved: it would reopen on the next start with no warning.
        if (!_configService.Salvar(config))
        {
            CaixaMensagem.Mostrar(Loc.T("cfg.naoSalvou", LogService.CaminhoArquivo), Loc.T("cfg.naoSalvouTitulo"));
            return;
        }

        // Switching catalogs is rare and worth a line in the report if a kit goes missing
        if (config.CatalogoAtual != catalogoAntes)
            LogService.Registrar($"catalogo trocado nos Ajustes: FM {catalogoAntes} -> FM {config.CatalogoAtual}, {pastaKits}");

        // Set before Close because Close runs OnClosing, which reads this flag.
        _salvouComSucesso = true;
        Close();
    }

    // =================================================================
    // CLOSING
    // =================================================================

    protected override void OnClosing(CancelEventArgs e)
    {
        // A non-mandatory window always closes; a mandatory unsaved one either ends the app on
        // "yes" or cancels the close and stays open.
        if (_obrigatorio && !_salvouComSucesso)
        {
            if (CaixaMensagem.Perguntar(Loc.T("cfg.precisaPasta"), Loc.T("cfg.obrigatorioTitulo")))
                System.Windows.Application.Current.Shutdown();
            else
                e.Cancel = true;
        }

        base.OnClosing(e);
    }
}
