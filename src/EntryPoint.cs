/*
 * Starts a program whose UI lives in an assembly embedded as a resource in this executable. Main
 * first registers HandleDomainAssemblyResolve, so that any assembly the runtime cannot find is
 * looked up among the embedded resources. It then loads the UI assembly from its resource bytes
 * and walks its reference graph breadth-first, loading each reference so that embedded ones are
 * pulled in through the handler. Finally it invokes a static, parameterless RunUi method by
 * reflection. The handler must be registered before any load, because the walk and the UI both
 * depend on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace LanvaTia
{
    public class EntryPoint
    {
		[STAThread]
		public static void Main()
		{
		    // inject resolve handler for bootstrapping own bundle
			AppDomain.CurrentDomain.AssemblyResolve += HandleDomainAssemblyResolve;
			
			// locate bootstrap assemblies
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			Assembly firstLoadAssembly = null;
            // Stays null when the resource is absent, and then Main ends without loading or
            // running anything.
            using (Stream stream = executingAssembly.GetManifestResourceStream(@"LanvaTia.EmbeddedAssemblies.LanvaTiaUI.dll"))
			{
				if (stream != null)
				{
					byte[] assemblyData = new byte[stream.Length];
					stream.Read(assemblyData, 0, assemblyData.Length);
					firstLoadAssembly = Assembly.Load(assemblyData);
				}
			}
			
			// looking for local launcher assemblies
            if (firstLoadAssembly != null)
            {
                Queue<AssemblyName> assemblyQueue =
                    new Queue<AssemblyName>(firstLoadAssembly.GetReferencedAssemblies());

                var existingAssemblies = new List<AssemblyName>();

                while (assemblyQueue.Count > 0)
                {
                    AssemblyName assemblyName = assemblyQueue.Dequeue();

                    Assembly loadedAssembly = null;
                    // A reference that cannot be loaded, whether from disk or the embedded
                    // resources, is swallowed; the walk just skips its own references.
                    try
                    {
                        loadedAssembly = Assembly.Load(assemblyName);
                    }
                    catch (Exception)
                    {
                    }

                    // Recorded even when loading failed, so a missing name is tried only once and
                    // cannot loop the walk.
                    existingAssemblies.Add(assemblyName);

                    if (loadedAssembly != null)
                    {
                        AssemblyName[] referencedAssemblies = loadedAssembly.GetReferencedAssemblies();
                        foreach (AssemblyName referencedAssembly in referencedAssemblies)
                        {
                            // A reference is queued only if it matches nothing already visited and
                            // nothing still waiting, so shared dependencies load once.
                            if (existingAssemblies.FindIndex(name => AssemblyName.ReferenceMatchesDefinition(name, referencedAssembly)) < 0 && 
								assemblyQueue.FirstOrDefault(name => AssemblyName.ReferenceMatchesDefinition(name, referencedAssembly)) == null)
                            {
                                assemblyQueue.Enqueue(referencedAssembly);
                            }
                        }
                    }
                }
            }
			
			// bootstrap preloaded launcher assembly
			if (firstLoadAssembly != null)
			{
				Type type = firstLoadAssembly.GetType("LanvaTiaUI.UiProxy");
				// Null-conditional calls make a missing type or method a silent no-op rather than
				// an exception.
				MethodInfo method = type?.GetMethod("RunUi");
				method?.Invoke(null, new object[] {});
			}
		}

		// embedded assembly loader for local launcher assemblies and bootstrapping
        private static Assembly HandleDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			string assemblyShortName = args.Name.Split(',').First();
            // Returning null for names with no embedded resource lets normal resolution failure
            // proceed for them.
            if (executingAssembly.GetManifestResourceInfo($@"LanvaTia.EmbeddedAssemblies.{assemblyShortName}.dll") == null)
            {
                return null;
            }
            // A library already loaded, by Main or an earlier resolve, is handed back rather than
            // loaded again as a second copy.
            Assembly loadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == assemblyShortName);
            if (loadedAssembly != null)
            {
                return loadedAssembly;
            }
            using (Stream stream = executingAssembly.GetManifestResourceStream($@"LanvaTia.EmbeddedAssemblies.{assemblyShortName}.dll"))
			{
				if (stream != null)
				{
					byte[] assemblyData = new byte[stream.Length];
					stream.Read(assemblyData, 0, assemblyData.Length);
					return Assembly.Load(assemblyData);
				}
			}
			return null;
        }
    }
}
