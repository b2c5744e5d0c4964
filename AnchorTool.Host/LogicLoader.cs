using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AnchorTool.Host
{
  
    /// <summary>
    /// Holds one cached ILogic and the stamp of the file it came from. Every access goes through
    /// Gate, so reloads never overlap.
    /// </summary>
    internal static class LogicLoader
    {
        private static readonly object Gate = new object();
        private static ILogic _logic;
        private static string _stamp;
        private static bool _resolverInstalled;

        // Where Logic lives. The env var lets a dev point straight at the build output (skips the copy),
        // else the install location — LocalAppData so a per-user install needs no UAC.
        public static string LogicDir
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("ANCHORTOOL_LOGIC_DIR");
                if (!string.IsNullOrEmpty(env)) return env;
                var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnchorTool\\Logic");
                // Prefers the per-user install only when the DLL is actually there.
                if (File.Exists(Path.Combine(local, "AnchorTool.Logic.dll"))) return local;
                return Path.Combine(HostDir, "Logic"); // legacy / dev output layout
            }
        }
        private static string HostDir { get { return Path.GetDirectoryName(typeof(LogicLoader).Assembly.Location); } }

        public static ILogic Get()
        {
            lock (Gate)
            {
                InstallResolver();
                var path = Path.Combine(LogicDir, "AnchorTool.Logic.dll");
                // A missing file throws even when an earlier build is loaded; the catch below only
                // covers read and load failures.
                if (!File.Exists(path)) throw new FileNotFoundException("AnchorTool.Logic.dll was not found at: " + path);
                var fi = new FileInfo(path);
                // Write time plus size, e.g. "638000000000000000|40960". A rebuild changes at
                // least one of them.
                var stamp = fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
                // ANCHORTOOL_HOTRELOAD=0 pins the first loaded build (no reloads during a session).
                if (_logic != null && (string.Equals(Environment.GetEnvironmentVariable("ANCHORTOOL_HOTRELOAD"), "0", StringComparison.OrdinalIgnoreCase) || stamp == _stamp))
                    return _logic;
                // A rebuild replaced the file: bind a NEW class instance. If the download is mid-write for a moment the
                // old instance keeps serving — a CCP click must never throw.
                try
                {
                    var bytes = File.ReadAllBytes(path);
                    var pdb = Path.ChangeExtension(path, ".pdb");
                    // Each reload adds another assembly to the AppDomain, and none is unloaded.
                    // Assemblies loaded from bytes have no location, so their dependencies come
                    // through the resolver.
                    var asm = File.Exists(pdb) ? Assembly.Load(bytes, File.ReadAllBytes(pdb)) : Assembly.Load(bytes); // loaded from bytes: nothing locks the file
                    var type = asm.GetType("AnchorTool.Logic.LogicEntry", true);
                    // The cast only succeeds because the resolver hands Logic this assembly for
                    // "AnchorTool.Host". A second copy would make ILogic a different type.
                    _logic = (ILogic)Activator.CreateInstance(type);
                    _stamp = stamp;
                }
                catch (Exception ex) when (_logic != null && (ex is IOException || ex is BadImageFormatException)) { /* keep previous */ }
                // On a first load, every failure propagates, because the filter needs an existing
                // instance.
                return _logic;
            }
        }

        // Bind logic to OUR assembly when asked for the host, then look in the host and logic folders.
        private static void InstallResolver()
        {
            // The handler is added once per AppDomain. The flag is only touched under Gate.
            if (_resolverInstalled) return;
            _resolverInstalled = true;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new AssemblyName(e.Name).Name;
                if (name == "AnchorTool.Host") return typeof(LogicLoader).Assembly;
                // Matches by simple name only, ignoring version.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) if (a.GetName().Name == name) return a;
                var inHost = Path.Combine(HostDir, name + ".dll");
                if (File.Exists(inHost)) return Assembly.LoadFrom(inHost); // e.g. managed satellites
                var inLogic = Path.Combine(LogicDir, name + ".dll");
                if (File.Exists(inLogic)) return Assembly.LoadFrom(inLogic);
                return null;
            };
        }
    }
}
