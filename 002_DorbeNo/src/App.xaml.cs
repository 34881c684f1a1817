/*
 * The app's start: the library's step log goes to the app's log, leftovers of a previous update
 * are cleared, the settings window comes first when no game folder is saved yet, and then the
 * main window opens.
 */
using System.Windows;
using FmKits.Organizacao;
using DorbeNo.Services;
using DorbeNo.Views;

namespace DorbeNo;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LogOperacoes.Saida = LogService.Registrar;
        AtualizacaoService.LimparSobras();

        var configService = new ConfigService();
        if (string.IsNullOrEmpty(configService.Carregar().PastaJogo))
        {
            // So o "sair" da propria janela encerra o app enquanto ela esta aberta.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            new SettingsWindow(obrigatorio: true).ShowDialog();
            // Saiu sem salvar: o Shutdown ja foi pedido.
            if (string.IsNullOrEmpty(configService.Carregar().PastaJogo)) return;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
