using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ExecDesktop
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Both WebView2 assemblies ship as embedded resources;
            // resolving them here means no loose Microsoft.Web.WebView2.* files on disk.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Run(args);
        }

        /// <summary>
        /// Cached because loading the same bytes twice would give a second assembly whose types do
        /// not match the first.
        /// </summary>
        static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();

        // Kept in its own frame: nothing from the UI assemblies must load before this is wired up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run(string[] args)
        {
            App.Start(args);
        }

        static Assembly ResolveEmbedded(object sender, ResolveEventArgs e)
        {
            var wanted = new AssemblyName(e.Name).Name;
            // Any other name is left to normal probing.
            if (wanted != "Microsoft.Web.WebView2.Core" && wanted != "Microsoft.Web.WebView2.WinForms")
                return null;
            // Resolve events can fire on any thread.
            lock (loaded)
            {
                Assembly a;
                if (!loaded.TryGetValue(wanted, out a))
                {
                    var bytes = Resources.Read(wanted + ".dll");
                    if (bytes == null) return null;
                    a = Assembly.Load(bytes);
                    loaded[wanted] = a;
                }
                return a;
            }
        }
    }
}
