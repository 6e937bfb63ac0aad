using System;
using System.Windows;
using BelsaLor;

namespace BelsaLor.App;

internal static class Program
{
    /// <summary>
    /// WPF requires a single-threaded apartment on the UI thread; without it creating the window
    /// throws.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        // Wire the VELRANEX+/BelsaLor product identity and feed provider into the
        // shared core/UI.
        Product.Current = BelsaLorProduct.Instance;
        // Set before App is created so the shared core and UI see these values.
        FeedProvider.Current = VelranexPlusProvider.Instance;

        var app = new App();
        return app.Run();
    }
}
