// The host's part, as InventoryPlus does it: find the plug-ins with MEF and hand each
// import plug-in the sales bill read from the JSON file named by the first argument.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Dynamic;
using System.IO;
using InventoryPlusPlugIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Example
{
    class Program
    {
        [ImportMany]
        public IEnumerable<IVisualPlugin> Plugins { get; set; }

        static void Main(string[] args)
        {
            var host = new Program();
            // Only assemblies in the executable's own folder are searched, so plug-in dlls must be
            // copied beside it.
            var catalog = new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory);
            using (var container = new CompositionContainer(catalog))
            {
                container.ComposeParts(host);
                // ExpandoObjectConverter makes each JSON object an ExpandoObject whose fields
                // plug-ins read by name through dynamic.
                var bill = JsonConvert.DeserializeObject<List<ExpandoObject>>(File.ReadAllText(args[0]), new ExpandoObjectConverter());
                foreach (var plugin in host.Plugins)
                {
                    if (plugin.Extention.Contains(PluginType.Import))
                    {
                        Console.WriteLine(plugin.Name);
                        plugin.Func(bill);
                    }
                }
            }
        }
    }
}
