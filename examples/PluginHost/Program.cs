// Example host: composes the plug-in through MEF as the host program does, hands it the database
// connection and opens the screen named by a Func key.
// Usage: PluginHost "<SQLite connection string>" [Func key, e.g. TrayAudit; none opens the console]
using System;
using System.ComponentModel.Composition.Hosting;
using System.Windows;
using InventoryPlusPlugIn;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The views need a WPF Application for their resources; ShowDialog runs its own message loop.
        new Application();
        using (var catalog = new DirectoryCatalog(AppContext.BaseDirectory, "RfidJewellery.dll"))
        using (var container = new CompositionContainer(catalog))
        {
            IVisualPlugin plugin = container.GetExportedValue<IVisualPlugin>();
            plugin.Connection = args.Length > 0 ? args[0] : "";
            plugin.Func(args.Length > 1 ? args[1] : null);
        }
    }
}
