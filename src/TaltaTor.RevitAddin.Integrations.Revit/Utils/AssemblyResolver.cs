/*
 * Supplies an AssemblyResolve-style callback that, when the runtime cannot find
 * System.Runtime.CompilerServices.Unsafe, loads that DLL from the folder containing the executing
 * assembly.
 */
using System.Reflection;

namespace TaltaTor.RevitAddin.Integrations.Revit.Utils
{
    public class AssemblyResolver
    {
        public static Assembly? CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.Contains("System.Runtime.CompilerServices.Unsafe"))
            {
                string appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string assemblyPath = Path.Combine(appDirectory, "System.Runtime.CompilerServices.Unsafe.dll");

                if (File.Exists(assemblyPath))
                {
                    return Assembly.LoadFrom(assemblyPath);
                }
            }

            // Any other name, or a missing file, returns null so the normal resolution failure or
            // other handlers take over.
            return null;
        }
    }
}
