using Velopack;

namespace WindowsNotch;

public static class Program
{
    /// <summary>
    /// Velopack's hooks run first: when Update.exe starts Islet to install, update or uninstall it,
    /// Run() handles that and exits. A first start after installing marks App.JustInstalled, so the
    /// app turns on Start with Windows and plays the after-install intro.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build()
            .OnFirstRun(_ => App.JustInstalled = true)
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
