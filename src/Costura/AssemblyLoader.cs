namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;

    /// <summary>
    /// Contains logic to load assemblies from the manifest resources.
    /// </summary>
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, since AssemblyResolve may be raised on more than one thread at once.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Full requested names that could not be resolved; later requests for them return null
        /// without searching again. A request differing only in version is a new key and is
        /// searched afresh.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Becomes 1 on the first Attach call; changed only through Interlocked.
        /// </summary>
        static int isAttached;

        /// <summary>
        /// Converts a <see cref="CultureInfo"/> to the culture string.
        /// </summary>
        /// <param name="culture">The culture.</param>
        /// <returns>The culture string.</returns>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                // A missing culture is treated like the invariant culture, whose Name is empty, so
                // both compare equal.
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Attempts to load an existing assembly from the current <see cref="AppDomain"/>.
        /// </summary>
        /// <param name="name">The name of the assembly to load (might not be the assembly we expect).</param>
        /// <returns>The <see cref="Assembly"/> or null if none can be found.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var assemblyName = assembly.GetName();

                // Only simple name and culture are compared; version and public key token are
                // ignored, so any loaded copy with the same name satisfies the request.
                if (!string.Equals(assemblyName.Name, name.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return assembly;
            }

            return null;
        }

        /// <summary>
        /// Copies the contents of one stream to another.
        /// </summary>
        /// <param name="source">The source stream to copy from.</param>
        /// <param name="destination">The destination stream to copy to.</param>
        static void CopyTo(Stream source, Stream destination)
        {
            // 81920 bytes matches the default buffer of Stream.CopyTo and stays under the large
            // object heap threshold.
            var buffer = new byte[81920];
            int read;

            // Read returns 0 only at end of stream; any positive count may be followed by more
            // data.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Keys are lower-case simple names, prefixed with the culture name and a dot for satellite
        /// assemblies; values are manifest resource names. Filled once in the static constructor
        /// and only read afterwards.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Loads an assembly or symbol stream from a dictionary of filenames.
        /// </summary>
        /// <param name="fullName">The file name of the resource to load (might not be the resource we expect).</param>
        /// <returns>The <see cref="Stream"/> or null if not found.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Stream LoadStream(string fullName)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            // Resources with this suffix are deflate-compressed and are inflated into memory. The
            // memory stream is rewound so callers read from the start, and it stays open because
            // only the resource and deflate streams are disposed.
            if (fullName.EndsWith(".compressed"))
            {
                using (var arrStream = thisAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(arrStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }
            // Uncompressed resources are returned as stored; null when no resource has this name.
            return thisAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Loads an assembly or symbol stream from a dictionary of filenames.
        /// </summary>
        /// <param name="resourceNames">The resource names to search.</param>
        /// <param name="name">The name to actually load.</param>
        /// <returns>The <see cref="Stream"/> or null if not found.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Reads a stream into a byte array.
        /// </summary>
        /// <param name="stream">The stream to read.</param>
        /// <returns>The <see cref="byte"/> array.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static byte[] ReadStream(Stream stream)
        {
            // Sized from Length, so the stream must be seekable; both kinds returned by LoadStream
            // are.
            var buffer = new byte[stream.Length];

            stream.Read(buffer, 0, buffer.Length);

            return buffer;
        }

        /// <summary>
        /// Reads the assembly from the manifest resources.
        /// </summary>
        /// <param name="assemblyNames">The assembly names.</param>
        /// <param name="symbolNames">The debug symbol names.</param>
        /// <param name="requestedAssemblyName">Name of the requested assembly.</param>
        /// <returns>The <see cref="Assembly"/> or null if not found.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Lower-cased to match the dictionary keys, so culture "fr" with name "Npgsql" becomes
            // "fr.npgsql".
            var name = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = requestedAssemblyName.CultureInfo.Name + "." + name;
            }

            byte[] assemblyData;

            using (var assemblyStream = LoadStream(assemblyNames, name))
            {
                if (assemblyStream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(assemblyStream);
            }

            // Symbols are optional; when present they are loaded with the assembly so stack traces
            // can show source lines.
            using (var symbolsStream = LoadStream(symbolNames, name))
            {
                if (symbolsStream != null)
                {
                    var symbolData = ReadStream(symbolsStream);

                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Attempts to load the assembly based on loading an embedded resource.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ResolveEventArgs"/> instance containing the event data.</param>
        /// <returns>The <see cref="Assembly"/> or null if it can't be resolved.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // The lock covers only this check, not the load below, so two threads may both
                // search for the same missing name.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            // An assembly already in the domain is reused here, because loading the same bytes
            // again would give a second copy with its own identity.
            var existing = ReadExistingAssembly(requestedAssemblyName);

            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // Recorded before the retargetable fallback, so that fallback is tried once
                    // per name.
                    nullCache[e.Name] = true;
                }

                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // This is needed to load retargetable assemblies
                    return Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        static AssemblyLoader()
        {
            // Each key must match the name built in ReadFromEmbeddedResources; an assembly with no
            // symbols entry is loaded without symbols.
            assemblyNames.Add("apollo.orpheus.im1.basecommon", "costura.apollo.orpheus.im1.basecommon.dll.compressed");
            symbolNames.Add("apollo.orpheus.im1.basecommon", "costura.apollo.orpheus.im1.basecommon.pdb.compressed");
            assemblyNames.Add("apollo.orpheus.im1.basecontrol", "costura.apollo.orpheus.im1.basecontrol.dll.compressed");
            symbolNames.Add("apollo.orpheus.im1.basecontrol", "costura.apollo.orpheus.im1.basecontrol.pdb.compressed");
            assemblyNames.Add("apollo.orpheus.service.control", "costura.apollo.orpheus.service.control.dll.compressed");
            symbolNames.Add("apollo.orpheus.service.control", "costura.apollo.orpheus.service.control.pdb.compressed");
            assemblyNames.Add("apollo.orpheus.service.dataaccess", "costura.apollo.orpheus.service.dataaccess.dll.compressed");
            assemblyNames.Add("apollo.orpheus.service.logging", "costura.apollo.orpheus.service.logging.dll.compressed");
            assemblyNames.Add("apolloimupdate-common", "costura.apolloimupdate-common.dll.compressed");
            symbolNames.Add("apolloimupdate-common", "costura.apolloimupdate-common.pdb.compressed");
            assemblyNames.Add("dotnetzip", "costura.dotnetzip.dll.compressed");
            symbolNames.Add("dotnetzip", "costura.dotnetzip.pdb.compressed");
            assemblyNames.Add("npgsql", "costura.npgsql.dll.compressed");
            symbolNames.Add("npgsql", "costura.npgsql.pdb.compressed");
            assemblyNames.Add("system.runtime.compilerservices.unsafe", "costura.system.runtime.compilerservices.unsafe.dll.compressed");
            assemblyNames.Add("system.threading.tasks.extensions", "costura.system.threading.tasks.extensions.dll.compressed");
            assemblyNames.Add("system.valuetuple", "costura.system.valuetuple.dll.compressed");
        }

        /// <summary>
        /// Hooks the assembly resolver into the current <see cref="AppDomain"/> once.
        /// </summary>
        public static void Attach()
        {
            // Exchange sets the flag and returns the old value in one step, so only the first
            // caller subscribes the handler, even under concurrent calls.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            // The runtime raises this event only for names its normal probing could not find.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
