/*
 * Exposes the jewellery RFID and scale features to a host application as a MEF-exported visual
 * plugin. The constructor publishes itself through the static Instance, which DBHelper reads for
 * its connection string, so the host's Connection value must be set before database work. Proc
 * first asks the host, through RaisePluginEvent, to navigate to a job sheet, and opens its own
 * console window only when no handler returns a result. Func maps a parameter string to a specific
 * modal dialog or window and falls back to Proc. GetView returns embeddable controls for the host
 * to place itself.
 */
using InventoryPlusPlugIn;
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RfidJewellery
{
    [Export(typeof(IVisualPlugin))]
    public class RfidJewelleryPlugin : IVisualPlugin, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Each construction overwrites this, so the most recently created plugin is the one
        /// DBHelper sees.
        /// </summary>
        public static RfidJewelleryPlugin Instance { get; private set; }
        private byte[] _imageBytes;

        public RfidJewelleryPlugin()
        {
            Instance = this;
        }

        public string Name => "💎 Jewellery RFID & Precision Scale Plugin";
        public string Connection { get; set; }

        public byte[] image
        {
            get
            {
                // A missing or unreadable resource leaves the field null, so every later read
                // tries the load again.
                if (_imageBytes == null)
                {
                    _imageBytes = LoadEmbeddedResourceBytes("RfidJewellery.Images.JewelleryConsole32x32.png");
                }
                return _imageBytes;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the resource is absent or reading fails; otherwise
        /// copies the whole stream into a new byte array.
        /// </summary>
        private static byte[] LoadEmbeddedResourceBytes(string resourceName)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// A new list is built on each read, so callers cannot change the plugin's declared types.
        /// </summary>
        public System.Collections.Generic.List<PluginType> Extention => new System.Collections.Generic.List<PluginType> { PluginType.JobSheet, PluginType.Sales };
        public object param { get; set; }
        public int Permission => 0;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<PluginEventArgs> RaisePluginEvent;

        public void Proc()
        {
            bool showDirectly = false;
            // Without subscribers there is nobody to handle navigation, so the console is shown
            // directly.
            if (RaisePluginEvent != null)
            {
                PluginEventArgs evt = new PluginEventArgs { pluginType = PluginType.JobSheet, param = "Navigate" };
                RaisePluginEvent(this, evt);
                // Handlers run synchronously during the call above, so any non-null Result they
                // set means the host handled navigation and no window should open.
                showDirectly = evt.Result != null;
            }

            if (!showDirectly)
            {
                var view = new Views.pgJewelleryConsole();
                // Hosting the view in a Frame with hidden navigation UI shows the console without
                // a back/forward bar.
                Frame frame = new Frame { Content = view, NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };
                Window window = new Window
                {
                    Title = "💎 Jewellery RFID & Precision Scale Console",
                    Width = 1200,
                    Height = 780,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = frame
                };
                // ShowDialog blocks until the user closes the console.
                window.ShowDialog();
            }
        }
        public void Func(object paramIn)
        {
            if (paramIn != null)
            {
                // Matching is exact and case-sensitive against the parameter's ToString text.
                string paramStr = paramIn.ToString();

                if (paramStr == "TaggingWorkstation")
                {
                    // Each branch opens a modal dialog and returns, so Proc is never reached for a
                    // recognised parameter.
                    new Views.dlgJewelryTagging().ShowDialog();
                    return;
                }
                else if (paramStr == "TrayAudit")
                {
                    var window = new Window
                    {
                        Title = "⚡ 10-Second Velvet Tray Vault Audit",
                        Width = 880,
                        Height = 620,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Content = new Views.ucJewelryTrayAudit()
                    };
                    window.ShowDialog();
                    return;
                }
                else if (paramStr == "BullionRates")
                {
                    new Views.dlgDailyRates().ShowDialog();
                    return;
                }
                else if (paramStr == "AppraisalCertificate")
                {
                    new Views.dlgAppraisalCertificate().ShowDialog();
                    return;
                }
                else if (paramStr == "ExitGate")
                {
                    new Views.dlgJewelryEasGate().ShowDialog();
                    return;
                }
                else if (paramStr == "GeigerLocator")
                {
                    new Views.dlgGeigerLocator().ShowDialog();
                    return;
                }
                else if (paramStr == "KarigarMetalReport")
                {
                    Window metalWin = new Window
                    {
                        Title = "💍 Karigar Metal Issue & Wastage Ledger",
                        Width = 980,
                        Height = 640,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Content = new Views.ucKarigarMetalReport()
                    };
                    metalWin.ShowDialog();
                    return;
                }
                else if (paramStr == "KarigarLaborReport")
                {
                    Window laborWin = new Window
                    {
                        Title = "💰 Karigar Labor & Making Settlement",
                        Width = 980,
                        Height = 640,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Content = new Views.ucKarigarLaborReport()
                    };
                    laborWin.ShowDialog();
                    return;
                }
            }
            // A null or unrecognised parameter falls through to the default console flow.
            Proc();
        }

        public object GetView() => new Views.pgJewelleryConsole();
        /// <summary>
        /// Only the three control-based views can be embedded; any other or null parameter,
        /// including dialog names accepted by Func, yields the settings view.
        /// </summary>
        public object GetView(object paramIn)
        {
            if (paramIn != null)
            {
                string p = paramIn.ToString();
                if (p == "TrayAudit") return new Views.ucJewelryTrayAudit();
                else if (p == "KarigarMetalReport") return new Views.ucKarigarMetalReport();
                else if (p == "KarigarLaborReport") return new Views.ucKarigarLaborReport();
            }
            return new Views.ucRfidSettings();
        }

        /// <summary>
        /// The plugin holds no disposable resources, so there is nothing to release.
        /// </summary>
        public void Dispose() { }
    }
}
