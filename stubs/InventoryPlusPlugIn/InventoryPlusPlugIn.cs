// Stand-in for InventoryPlus's plug-in contract assembly (the host's, not to be had):
// only the members that the plug-in, the example host and the tests use.
using System;
using System.Collections.Generic;

namespace InventoryPlusPlugIn
{
    public enum PluginType
    {
        Import
    }

    public class PluginEventArgs : EventArgs
    {
    }

    public interface IVisualPlugin
    {
        string Name { get; }

        List<PluginType> Extention { get; }

        void Func(dynamic rows);
    }
}
