using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // create a new handler for assembly resolving error
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(delegate(object sender, ResolveEventArgs args)
            {
                // this handler is called only when the CLR fails 
                // to find an assembly from the current executable or its .config file
                var addinAssembly = Assembly.GetExecutingAssembly();
                var frameworFolder = RuntimeEnvironment.GetRuntimeDirectory();
                var assembliesFolder = Path.GetDirectoryName(@"Assemblies\");

                // get the target assembly's full name based on the thrown exception
                AssemblyName missingAssembly = new AssemblyName(args.Name);

                // we need to load assemblies that already loaded
                // they'll cause the runtime exceptions only when.resources.dll suffix occured
                // fortunately it can be simply ignored
                if (missingAssembly.FullName == addinAssembly.FullName) return addinAssembly;
                // Returning null for satellite resource assemblies lets the runtime fall back to
                // neutral resources instead of exiting.
                if (missingAssembly.FullName.Contains(".resources")) return null;

                // check whether the target assembly is placed in addin assemblies folder
                if (File.Exists(Path.Combine(assembliesFolder, missingAssembly.Name + ".dll")))
                    return Assembly.LoadFrom(Path.Combine(assembliesFolder, missingAssembly.Name + ".dll"));

                // check whether the target assembly is placed in framework folder
                if (File.Exists(Path.Combine(frameworFolder, missingAssembly.Name + ".dll")))
                    return Assembly.LoadFrom(Path.Combine(frameworFolder, missingAssembly.Name + ".dll"));

                // we couldn't resolve the assembly so we'll just keep patience and inform the user
                MessageBox.Show("Unable to load " + missingAssembly.Name + ".dll");
                // Any other unresolved assembly ends the process after the message box.
                Environment.Exit(-1);

                // a handler must return null instead of an Assembly instance if it fails
                return null;
            });
        }
    }
}
