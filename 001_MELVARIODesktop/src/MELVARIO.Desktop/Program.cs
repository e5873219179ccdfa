using System;
using Velopack;

namespace MELVARIO.Desktop;

public static class Program
{
    /// <summary>
    /// WPF needs a single-threaded apartment; creating the App on an MTA thread throws.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // Run Velopack's startup hook first, before WPF starts.
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
