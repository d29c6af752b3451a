// Stand-in for the assembly scope of XAF modules (DevExpress.ExpressApp.ModuleBase): a module declares the controllers
// and business classes of its own assembly. The program's parts, once separate assemblies, are built as one here, so a
// module's own types are those whose source lies in the module's part (0NN_... folder), read from the portable PDB.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;

namespace DevExpress.ExpressApp
{
    public partial class ModuleBase
    {
        /// <summary>True when the type belongs to this module's part (always true where no part is known).</summary>
        protected bool IsOwnType(Type type)
        {
            var own = SourceParts.Of(GetType());
            if (own == null) return true;
            var part = SourceParts.Of(type);
            return part == null || part == own;
        }
    }

    internal static class SourceParts
    {
        private static readonly Regex PartFolder = new Regex(@"(?:^|[\\/])(0\d\d_[^\\/]+)[\\/]");
        private static readonly Dictionary<Assembly, Dictionary<Type, string>> Cache = new Dictionary<Assembly, Dictionary<Type, string>>();

        /// <summary>The part folder of the type's source, or null when the assembly has no portable PDB beside it.</summary>
        public static string Of(Type type)
        {
            while (type.DeclaringType != null) type = type.DeclaringType;
            Dictionary<Type, string> parts;
            lock (Cache)
            {
                if (!Cache.TryGetValue(type.Assembly, out parts))
                    Cache[type.Assembly] = parts = Read(type.Assembly);
            }
            return parts != null && parts.TryGetValue(type, out var part) ? part : null;
        }

        private static Dictionary<Type, string> Read(Assembly assembly)
        {
            var pdbPath = string.IsNullOrEmpty(assembly.Location) ? null : Path.ChangeExtension(assembly.Location, ".pdb");
            if (pdbPath == null || !File.Exists(pdbPath)) return null;
            var result = new Dictionary<Type, string>();
            try
            {
                using (var pe = new PEReader(File.OpenRead(assembly.Location)))
                using (var pdbProvider = MetadataReaderProvider.FromPortablePdbStream(File.OpenRead(pdbPath)))
                {
                    var metadata = pe.GetMetadataReader();
                    var pdb = pdbProvider.GetMetadataReader();
                    foreach (var handle in pdb.MethodDebugInformation)
                    {
                        var info = pdb.GetMethodDebugInformation(handle);
                        var document = info.Document;
                        if (document.IsNil)
                            foreach (var point in info.GetSequencePoints()) { document = point.Document; break; }
                        if (document.IsNil) continue;
                        var match = PartFolder.Match(pdb.GetString(pdb.GetDocument(document).Name));
                        if (!match.Success) continue;
                        var typeHandle = metadata.GetMethodDefinition(handle.ToDefinitionHandle()).GetDeclaringType();
                        var type = assembly.ManifestModule.ResolveType(MetadataTokens.GetToken(typeHandle));
                        while (type.DeclaringType != null) type = type.DeclaringType;
                        if (!result.ContainsKey(type)) result[type] = match.Groups[1].Value;
                    }
                }
            }
            catch (BadImageFormatException) { return null; }
            return result;
        }
    }
}
