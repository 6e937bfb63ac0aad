/*
 * Sets the global product and feed provider, then runs the app and returns its exit code.
 */
using System;
using BelsaLor;

namespace PortalCal.App;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        Product.Current = PortalCalProduct.Instance;
        FeedProvider.Current = GenericFeedProvider.Instance;

        var app = new BelsaLor.App.App();
        return app.Run();
    }
}
