using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace _TestController
{
    /// <summary>
    /// Argument order: 0 library path, 1 form type name, 2 launching process id, 3 library code
    /// base URI, 4 culture name.
    /// </summary>
    static class Program
    {
        private static string s_assemblyCodeBase = null;
        private static string s_culture = null;
        private static readonly string CMDLINE_OPTION_NOSHADOWCOPY = "--noShadowCopy"; // Use this to avoid shadowcopying (ex. for debugging from FitNesse)

        [STAThread]
        static void Main(string[] args)
        {
            #region Temp

            try
            {
                // Assembly Resolve Handler for loading satellite resource assemblies
                // from the culture sub folder of the hosted assembly
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Code base and culture come only from args[3] and args[4]; with fewer args the
                // resolve handler sees a null code base and falls through to its catch or returns
                // null.
                if (args.Length >= 5)
                {
                    s_assemblyCodeBase = UriToPath(args[3]);
                    s_culture = args[4];

                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(s_culture);
                }

                // Shadow copying is on unless "--noShadowCopy" appears anywhere in args, so the
                // flag can sit in any position.
                if(!Array.Exists( args , ( string elem ) => elem == CMDLINE_OPTION_NOSHADOWCOPY ) )
                {
                    AppDomain.CurrentDomain.SetShadowCopyFiles();
                }


                Form form = LoadForm(args);
                // args[2] must be the launching process's id; a missing or ended process throws
                // here and the catch below ends the helper before the form is shown.
                Process parentProcess = Process.GetProcessById(int.Parse(args[2]));

                // A timer ticks whether or not the form gets other messages, so exit is noticed
                // within one interval after the parent ends.
                System.Windows.Forms.Timer parentExitTimer = new System.Windows.Forms.Timer() { Interval = 500 };
                parentExitTimer.Tick += (sender, e) =>
                {
                    // Temporary solution by reason of issues with Process.Exited event, and this event doesnt fires stable
                    if (parentProcess.HasExited)
                    {
                        Application.Exit();
                    }
                };
                parentExitTimer.Start();

                // Start Application
                Application.Run(form);
            }
            catch (Exception ex)
            {
                System.Console.Out.WriteLine(ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// Loads an controls host form ia assembly and type names
        /// </summary>
        /// <param name="args"> A collection of command-line arguments with assembly location and type name </param>
        /// <returns> The new loaded host form </returns>
        private static Form LoadForm(string[] args)
        {
            string assemblyLocation = args[0];
            string typeName = args[1];

            Assembly assembly = Assembly.LoadFrom(assemblyLocation);
            // GetType throws for an unknown type name, and the cast throws if the type is not a
            // Form.
            return (Form)Activator.CreateInstance(assembly.GetType(typeName, true));
        }

        private static string GetSatelliteAssemblyPath(string stAssemblyLocation, string stCultureName)
        {
            string stPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(stAssemblyLocation), stCultureName);
            string stName = System.IO.Path.GetFileName(stAssemblyLocation);
            stName = System.IO.Path.ChangeExtension(stName, ".resources.dll");

            return System.IO.Path.Combine(stPath, stName);
        }

        private static string UriToPath(string stUri)
        {
            Uri uri = new Uri(stUri);
            return uri.LocalPath;
        }

        private static Assembly OnAssemblyResolve(Object sender, ResolveEventArgs args)
        {
            try
            {
                AssemblyName an = new AssemblyName(args.Name);

                // Compute asemblies name that looking for. Example: for MyApp.Host it will looks like MyApp.Host.resources
                string stResourcesName = System.IO.Path.GetFileNameWithoutExtension(s_assemblyCodeBase) + ".resources";
                // Only the hosted assembly's own satellite is served; every other failed bind
                // returns null so normal probing continues.
                if (!an.Name.Equals(stResourcesName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Trace.WriteLine(String.Format("OnAssemblyResolve: Failed to load assembly '{0}' != '{1}'", args.Name, stResourcesName));
                    return null;
                }

                // If did not find in By Name, look at Location/sub folder that matches the requested assembly
                String stSubLocation = GetSatelliteAssemblyPath(s_assemblyCodeBase, an.CultureInfo.Name);
                if (stSubLocation != null && File.Exists(stSubLocation))
                    return Assembly.LoadFrom(stSubLocation);

                // Don't log message when looking for any .resources assembly (includes satellite assemblies of current AppDomain)
                //  AND when the CultureInfo build indicates they are not for current thread CurrentCultureInfo
                if (an.Name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)
                &&  !CultureInfo.InvariantCulture.Equals(an.CultureInfo))
                    return null;

                // Trace out the failure, since it is strange that the assembly can not be loaded
                Trace.WriteLine(String.Format("OnAssemblyResolve: Failed to load assembly '{0}' (does not exist)", args.Name));
                return null;
            }
            catch (Exception ex)
            {
                // The handler never throws; a null result lets the runtime report the load failure
                // itself.
                Trace.WriteLine(String.Format("OnAssemblyResolve: Failed to load assembly '{0}' with following exception: {1}", args.Name, ex));
                return null;
            }
        }
    }
}
