/*
 * Starts the staff portal at most once per Windows user in a session, and loads bundled libraries
 * from embedded resources. Main installs the assembly resolver before any code touches those
 * libraries, then takes a named mutex. Only the instance that creates the mutex runs RunPortal;
 * any later instance exits without showing anything. RunPortal forces TLS 1.2, builds the WPF
 * application with the desk theme merged and DeskPalette applied, then sets StaffPortal as the
 * main window and opens it once the app starts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Documents;

namespace RenteRo.External
{
    internal static class Program
    {
        /// <summary>
        /// Keys are resource file names compared without case. The Lazy wrapper means concurrent
        /// resolve requests for one name share a single load, so the same bytes are never loaded as
        /// two separate assemblies.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Assembly>> EmbeddedLibraries =
            new ConcurrentDictionary<string, Lazy<Assembly>>(StringComparer.OrdinalIgnoreCase);

        private static Assembly ResolveLibrary(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name).Name + ".dll";
            var project = typeof(Program).Assembly;
            // When no embedded resource matches the name, returning null lets the runtime carry on
            // with its normal probing.
            if (project.GetManifestResourceInfo(assemblyName) == null)
                return null;
            return EmbeddedLibraries.GetOrAdd(assemblyName, key => new Lazy<Assembly>(() =>
            {
                using (var input = project.GetManifestResourceStream(key))
                using (var output = new MemoryStream())
                {
                    input.CopyTo(output);
                    // The assembly is loaded from a byte copy of the resource stream, so it has no
                    // file location on disk.
                    return Assembly.Load(output.ToArray());
                }
            })).Value;
        }

        [STAThread]
        private static void Main()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveLibrary;
            // The user's SID makes the mutex per user, and the Local prefix limits it to the
            // current session.
            var mutexName = "Local\\JALROLIA.RenteRo.Business." +
                WindowsIdentity.GetCurrent().User.Value;
            // The flag is true only when this call created the mutex. The using block keeps the
            // mutex held for the whole run of the app.
            using (new Mutex(true, mutexName, out var first))
            {
                if (first) RunPortal();
            }
        }

        // Embedded libraries load after the resolver is installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunPortal()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var app = new Application();
            app.Resources.MergedDictionaries.Add(
                new ResourceDictionary { Source = new Uri("/RenteRo Perniagaan;component/DeskTheme.xaml", UriKind.Relative) });
            DeskPalette.Apply(app.Resources, false);
            var portal = new StaffPortal();
            app.MainWindow = portal;
            app.Startup += async (_, __) => await portal.OpenAtStartup();
            app.Run();
        }
    }
}
