/*
 * Shows a borderless modal message box, either plain, with an extra button that opens a folder, or
 * as a yes/no question, through three static entry points that all go through Exibir. The private
 * constructor turns on only the parts its arguments ask for. Exibir picks an owner window, blocks
 * on ShowDialog and then reads _resultado, which only the OK/Yes button sets to true, so every
 * other way of closing returns false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FmKits.Localizacao;
using DorbeNo.Services;

namespace DorbeNo.Views;

public partial class CaixaMensagem : Window
{
    /// <summary>
    /// Stays false unless BotaoOk is clicked; Exibir reads it after ShowDialog returns.
    /// </summary>
    private bool _resultado;
    /// <summary>
    /// Set only through MostrarComPasta, and the folder button is shown only when it is non-empty,
    /// so BotaoPasta_Click never runs with it empty.
    /// </summary>
    private readonly string? _pasta;

    private CaixaMensagem(string mensagem, string? titulo, bool pergunta, string? pasta = null)
    {
        InitializeComponent();
        _pasta = pasta;
        if (!string.IsNullOrEmpty(pasta)) BotaoPasta.Visibility = Visibility.Visible;
        TextoMensagem.Text = mensagem;
        if (!string.IsNullOrEmpty(titulo))
        {
            TextoTitulo.Text = titulo.ToUpper(Loc.Cultura);
            TextoTitulo.Visibility = Visibility.Visible;
        }
        if (pergunta)
        {
            // In question mode the OK button turns into the "yes" button and the hidden No button
            // is shown next to it.
            BotaoOk.Content = Loc.T("comum.sim");
            BotaoNao.Visibility = Visibility.Visible;
        }
    }

    public static void Mostrar(string mensagem, string? titulo = null)
        => Exibir(mensagem, titulo, pergunta: false);

    public static void MostrarComPasta(string mensagem, string? titulo, string pasta)
        => Exibir(mensagem, titulo, pergunta: false, pasta);

    public static bool Perguntar(string mensagem, string? titulo = null)
        => Exibir(mensagem, titulo, pergunta: true);

    private static bool Exibir(string mensagem, string? titulo, bool pergunta, string? pasta = null)
    {
        var janela = new CaixaMensagem(mensagem, titulo, pergunta, pasta);
        // Centraliza na janela ativa (ou na principal) se estiver carregada; senao, na tela
        var dono = Application.Current?.Windows.OfType<Window>()
                       .FirstOrDefault(w => w.IsActive && w.IsLoaded)
                   ?? (Application.Current?.MainWindow is { IsLoaded: true } m ? m : null);
        // CenterOwner only works with an Owner set, so with no loaded window to own it the dialog
        // centres on the screen instead.
        if (dono != null)
        {
            janela.Owner = dono;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        janela.ShowDialog();
        return janela._resultado;
    }

    private void BarraTitulo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is down, because WPF throws if it is
        // called otherwise.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
    private void Janela_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter closes without setting _resultado, so pressing it on a question makes Perguntar
        // return false.
        if (e.Key == Key.Enter) Close();
    }

    private void BotaoOk_Click(object sender, RoutedEventArgs e) { _resultado = true; Close(); }
    private void BotaoPasta_Click(object sender, RoutedEventArgs e)
    {
        // On failure a note is added to the message and the dialog stays open; each failed click
        // adds the note again.
        if (!PastaHelper.Abrir(_pasta!)) TextoMensagem.Text += "\n\n" + Loc.T("msg.naoAbriuPasta");
    }
    private void BotaoNao_Click(object sender, RoutedEventArgs e) => Close();
    private void BotaoFechar_Click(object sender, RoutedEventArgs e) => Close();
}
