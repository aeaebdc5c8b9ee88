/*
 * Lets a domain load assemblies it cannot find from the folder of a code base. Install keeps the
 * folder and the domain in static fields and hooks Resolve to AssemblyResolve; Remove unhooks it,
 * so one installation is tracked at a time.
 */
using System;
using System.IO;
using System.Reflection;

namespace NetResUtil {
    /// <summary>
    /// Finds the assemblies that a domain cannot find itself in the folder of a code base.
    /// </summary>
    public static class AssemblyResolver {
        private static AppDomain Domain;
        private static string Folder;

        public static void Install(AppDomain domain, string codeBase) {
            Uri uri;
            string path = Uri.TryCreate(codeBase, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : codeBase;
            Folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Domain = domain ?? AppDomain.CurrentDomain;
            Domain.AssemblyResolve += Resolve;
        }

        public static void Remove() {
            if (Domain != null) {
                Domain.AssemblyResolve -= Resolve;
                Domain = null;
            }
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args) {
            string name = new AssemblyName(args.Name).Name;
            // Only the simple name is matched, and a .dll wins over a .exe of that name.
            foreach (string extension in new string[] { ".dll", ".exe" }) {
                string path = Path.Combine(Folder, name + extension);
                if (File.Exists(path)) {
                    return Assembly.LoadFrom(path);
                }
            }
            return null;
        }
    }
}
