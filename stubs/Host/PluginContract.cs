// Stand-in for the host program's plug-in contract (InventoryPlusPlugIn): only the members that
// RfidJewelleryPlugin implements and uses. The real host loads plug-ins through MEF.
using System;
using System.Collections.Generic;

namespace InventoryPlusPlugIn
{
    public enum PluginType
    {
        JobSheet,
        Sales
    }

    public class PluginEventArgs : EventArgs
    {
        public PluginType pluginType { get; set; }
        public object param { get; set; }
        public object Result { get; set; }
    }

    public interface IVisualPlugin
    {
        string Name { get; }
        string Connection { get; set; }
        byte[] image { get; }
        List<PluginType> Extention { get; }
        object param { get; set; }
        int Permission { get; }

        event EventHandler<PluginEventArgs> RaisePluginEvent;

        void Proc();
        void Func(object paramIn);
        object GetView();
        object GetView(object paramIn);
    }
}
