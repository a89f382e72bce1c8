/*
 * Exports the active Alibre design into a new temporary folder and reads summary data about it for
 * a panel. Export works out which configurations to write and activates each one in turn. For
 * each, it either writes the whole part or passes an assembly to ExportAssemblyJobs, which hides
 * or shows top-level occurrences around each ExportSTL call. ExportOne always has Alibre write an
 * STL first; for 3MF it parses that STL with StlReader and rewrites it with ThreeMfWriter. The
 * original active configuration and each occurrence's hidden state are restored in finally blocks,
 * even when a write throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlibreX;

namespace EvsaVioAlibre.Export
{
    /// <summary>
    /// Drives the Alibre Design automation API (AlibreX) to inspect the active
    /// session and export it as STL, or as 3MF converted from the exported STL.
    /// Writes one file per configuration and, for assemblies, optionally one
    /// file per selected top-level component.
    /// </summary>
    public static class AlibreExporter
    {
        /// <summary>
        /// Each automation read sits in its own try, so one failing property leaves the other
        /// fields filled. A null session returns HasSession false, which makes CanExport false.
        /// </summary>
        public static DocInfo Describe(IADSession session)
        {
            var info = new DocInfo();
            if (session == null) return info;
            info.HasSession = true;
            try { info.Name = session.Name ?? ""; } catch { }

            info.IsPart = session is IADPartSession;
            info.IsAssembly = session is IADAssemblySession;

            var design = session as IADDesignSession;
            if (design != null)
            {
                try
                {
                    var configs = design.Configurations;
                    if (configs != null)
                        foreach (var cfg in EnumConfigs(configs))
                            if (cfg != null) info.ConfigurationNames.Add(cfg.Name);
                }
                catch { }
                try { info.ActiveConfiguration = design.ActiveConfiguration?.Name ?? ""; } catch { }
            }

            try
            {
                var asm = session as IADAssemblySession;
                if (asm != null)
                {
                    // ObjectNames lists only the root's direct occurrences, in enumeration order.
                    // Their positions are the indices that ExportOptions.SelectedObjects refers
                    // to.
                    info.ObjectLabel = "Components";
                    var direct = EnumOccurrences(RootOccurrences(asm));
                    for (int i = 0; i < direct.Count; i++) info.ObjectNames.Add(OccName(direct[i], i));
                }
            }
            catch { }

            return info;
        }

        /// <summary>
        /// Volume of the active design in cubic centimetres (Alibre's native
        /// unit). Null when the physical properties are not available.
        /// </summary>
        public static double? GetVolumeCm3(IADSession session)
        {
            var design = session as IADDesignSession;
            if (design == null) return null;
            try
            {
                // Any API failure yields null rather than an exception, so callers must handle a
                // missing volume.
                var pp = design.PhysicalProperties(ADAccuracySetting.igAccuracySystemDefault);
                return pp == null ? (double?)null : pp.Volume;
            }
            catch { return null; }
        }

        /// <summary>Bounding box extents in mm.</summary>
        public static double[] GetExtentsMm(IADSession session)
        {
            var design = session as IADDesignSession;
            if (design == null) return null;
            try
            {
                var pp = design.PhysicalProperties(ADAccuracySetting.igAccuracySystemDefault);
                if (pp == null) return null;
                IADPoint min, max;
                pp.GetExtents(out min, out max);
                if (min == null || max == null) return null;
                // Extents are read in centimetres and scaled. For example, min X 1.0 and max X 3.5
                // gives 2.5 cm, reported as 25 mm. Math.Abs keeps each size positive whichever
                // corner is larger.
                double cmToMm = 10.0;
                return new[] { Math.Abs(max.X - min.X) * cmToMm, Math.Abs(max.Y - min.Y) * cmToMm, Math.Abs(max.Z - min.Z) * cmToMm };
            }
            catch { return null; }
        }

        public static ExportResult Export(IADSession session, ExportOptions options, Action<string> status)
        {
            // Unlike Describe, which only reports on them, Export throws for a null session or a
            // session that is not a design.
            if (session == null) throw new InvalidOperationException("No active Alibre part or assembly to export.");
            var design = session as IADDesignSession
                ?? throw new InvalidOperationException("The active session cannot be exported (not a design).");

            // Each call gets its own GUID-named folder under the system temp path, so repeated
            // exports do not collide. ExportResult leaves deleting the folder to the caller.
            var result = new ExportResult
            {
                TempDir = Path.Combine(Path.GetTempPath(), "EvsaVioAlibre_" + Guid.NewGuid().ToString("N")),
            };
            Directory.CreateDirectory(result.TempDir);

            string baseName = SanitizeName(SafeName(session));
            // Format defaults to stl when null. Only 3mf triggers conversion; any other value
            // keeps Alibre's STL bytes and is used as the file extension.
            string format = (options.Format ?? "stl").ToLowerInvariant();

            var configs = ResolveConfigurations(design, options);
            // The name of the configuration active before the loop is captured so the finally
            // block can reactivate it by name.
            string originalConfig = SafeActiveConfigName(design);

            try
            {
                foreach (var cfg in configs)
                {
                    if (cfg != null)
                    {
                        // A failed switch is ignored, and the export continues with whatever
                        // configuration remains active.
                        try { design.ActiveConfiguration = cfg; } catch { }
                    }
                    // The suffix is added only when several configurations are written. For
                    // example, configurations A and B on part Bracket give Bracket_A.stl and
                    // Bracket_B.stl, while a single configuration gives Bracket.stl.
                    string configSuffix = configs.Count > 1 && cfg != null ? "_" + SanitizeName(cfg.Name) : "";

                    var asm = session as IADAssemblySession;
                    if (asm != null)
                    {
                        ExportAssemblyJobs(asm, design, options, format, baseName, configSuffix, result, status);
                    }
                    else
                    {
                        ExportOne(design, null, null, options, format, baseName, configSuffix, "", result, status);
                    }
                }
            }
            finally
            {
                RestoreActiveConfig(design, originalConfig);
            }

            // Reached when no ExportOne ran. One case is OneFilePerObject with a selection whose
            // positions all fall outside the occurrence list.
            if (result.Files.Count == 0)
                throw new InvalidOperationException("Nothing was exported — select at least one component.");
            return result;
        }

        /// <summary>
        /// Assembly export. The selection is a set of positions among the
        /// root's direct occurrences. By default one file is written with the
        /// deselected occurrences hidden for the ExportSTL call (they are
        /// restored in a finally). "One file per object" runs once per
        /// selected occurrence with only that one visible.
        /// </summary>
        private static void ExportAssemblyJobs(
            IADAssemblySession asm, IADDesignSession design, ExportOptions options,
            string format, string baseName, string configSuffix, ExportResult result, Action<string> status)
        {
            // Occurrences are enumerated again on every configuration pass, after that
            // configuration has been activated.
            var all = EnumOccurrences(RootOccurrences(asm));
            var selected = SelectedPositions(options, all.Count);

            // With no occurrences, the per-object branch is skipped and the assembly goes out as
            // one file with nothing hidden.
            if (options.OneFilePerObject && all.Count > 0)
            {
                foreach (int pos in selected)
                {
                    // Each file takes the occurrence's name. For example, position 1 named Bolt in
                    // assembly Housing gives Housing_Bolt.stl.
                    ExportOne(design, all, new List<int> { pos }, options,
                        format, baseName, configSuffix, "_" + SanitizeName(OccName(all[pos], pos)), result, status);
                }
            }
            else
            {
                // A null keep means hide nothing; this is used when there are no occurrences or
                // the selection count equals the occurrence count. Selecting positions 0 and 2 of
                // three hides only position 1.
                List<int> keep = (all.Count == 0 || selected.Count == all.Count) ? null : selected;
                ExportOne(design, all, keep, options, format, baseName, configSuffix, "", result, status);
            }
        }

        /// <summary>
        /// Builds the final name from base, configuration and object parts. It has Alibre write a
        /// raw STL under a unique name, then converts or moves that file into place and records the
        /// final path.
        /// </summary>
        private static void ExportOne(
            IADDesignSession design, List<IADOccurrence> occs, List<int> keepPositions,
            ExportOptions options, string format, string baseName,
            string configSuffix, string objectSuffix, ExportResult result, Action<string> status)
        {
            string fileBase = baseName + configSuffix + objectSuffix;
            string fileName = fileBase + "." + format;
            string tempPath = Path.Combine(result.TempDir, fileName);
            if (status != null) status("Exporting " + fileName + " …");

            // The raw file gets its own GUID name, so it cannot clash with the final file name
            // when the format is stl.
            string rawStl = Path.Combine(result.TempDir, "raw_" + Guid.NewGuid().ToString("N") + ".stl");
            // Visibility is restored in the finally right after ExportSTL, before any conversion,
            // so a failing write still puts the occurrences back.
            var hidden = HideOccurrences(occs, keepPositions);
            try
            {
                // Only NormalDeviationDeg comes from options; the other arguments are passed as 0.
                design.ExportSTL(rawStl, 0, options.NormalDeviationDeg, 0);
            }
            finally { RestoreOccurrences(hidden); }

            if (format == "3mf")
            {
                byte[] rawBytes = File.ReadAllBytes(rawStl);
                try { File.Delete(rawStl); } catch { }
                // The 3MF is built from the mesh Alibre wrote as STL, so its geometry matches the
                // STL export.
                Mesh m = StlReader.Read(rawBytes);
                File.WriteAllBytes(tempPath, ThreeMfWriter.Write(m));
            }
            else
            {
                // Any file already at this path is deleted first, because File.Move throws when
                // the target exists.
                if (File.Exists(tempPath)) File.Delete(tempPath);
                File.Move(rawStl, tempPath);
            }
            result.Files.Add(tempPath);
        }

        /// <summary>Hides all occurrences except those at keepPositions; returns the prior state for restore.</summary>
        private static List<KeyValuePair<IADOccurrence, bool>> HideOccurrences(List<IADOccurrence> occs, List<int> keepPositions)
        {
            var saved = new List<KeyValuePair<IADOccurrence, bool>>();
            // Nothing changes when keepPositions is null or there are no occurrences. Otherwise,
            // kept positions are explicitly unhidden, so a kept component that was hidden becomes
            // visible for the export.
            if (occs == null || keepPositions == null || occs.Count == 0) return saved;
            var keep = new HashSet<int>(keepPositions);
            for (int i = 0; i < occs.Count; i++)
            {
                var occ = occs[i];
                if (occ == null) continue;
                try
                {
                    // The prior state is saved before the new state is set, so RestoreOccurrences
                    // can undo partially applied changes. An occurrence whose IsHidden getter
                    // throws is neither saved nor changed.
                    saved.Add(new KeyValuePair<IADOccurrence, bool>(occ, occ.IsHidden));
                    occ.IsHidden = !keep.Contains(i);
                }
                catch { }
            }
            return saved;
        }

        private static void RestoreOccurrences(List<KeyValuePair<IADOccurrence, bool>> saved)
        {
            foreach (var kv in saved)
            {
                // Each restore is tried on its own, so one failure does not stop the rest.
                try { kv.Key.IsHidden = kv.Value; } catch { }
            }
        }

        private static List<int> SelectedPositions(ExportOptions options, int count)
        {
            var list = new List<int>();
            // A null or empty selection means every position from 0 to count-1. Otherwise
            // out-of-range entries are dropped, and order and duplicates are kept. For example,
            // [4, 1, -1] with three occurrences yields [1].
            if (options.SelectedObjects == null || options.SelectedObjects.Count == 0)
            {
                for (int i = 0; i < count; i++) list.Add(i);
            }
            else
            {
                foreach (int p in options.SelectedObjects)
                    if (p >= 0 && p < count) list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// ExportAllConfigs wins when any configurations exist. Otherwise a named configuration is
        /// used if Item finds it, and failing that, the active one. The last two cases always
        /// return exactly one entry, which may be null.
        /// </summary>
        private static List<IADConfiguration> ResolveConfigurations(IADDesignSession design, ExportOptions options)
        {
            var list = new List<IADConfiguration>();
            IADConfigurations configs = null;
            try { configs = design.Configurations; } catch { }

            if (options.ExportAllConfigs && configs != null && configs.Count > 0)
            {
                foreach (var cfg in EnumConfigs(configs))
                    if (cfg != null) list.Add(cfg);
                return list;
            }

            if (!string.IsNullOrEmpty(options.Configuration) && configs != null)
            {
                try { list.Add(configs.Item(options.Configuration)); return list; }
                catch { /* fall back to active below */ }
            }

            list.Add(SafeActiveConfig(design)); // null = no switch
            return list;
        }

        private static IADConfiguration SafeActiveConfig(IADDesignSession design)
        {
            try { return design != null ? design.ActiveConfiguration : null; }
            catch { return null; }
        }

        private static string SafeActiveConfigName(IADDesignSession design)
        {
            try { return design.ActiveConfiguration?.Name; }
            catch { return null; }
        }

        private static void RestoreActiveConfig(IADDesignSession design, string name)
        {
            // Skipped when no configuration was active at the start. The configuration is looked
            // up by name through a freshly read Configurations collection.
            if (string.IsNullOrEmpty(name)) return;
            try
            {
                var configs = design.Configurations;
                if (configs != null) design.ActiveConfiguration = configs.Item(name);
            }
            catch { }
        }

        private static List<IADOccurrence> EnumOccurrences(IADOccurrences c)
        {
            var list = new List<IADOccurrence>();
            if (c == null) return list;
            try { foreach (IADOccurrence occ in c) if (occ != null) list.Add(occ); } catch { }
            return list;
        }

        private static IEnumerable<IADConfiguration> EnumConfigs(IADConfigurations c)
        {
            var list = new List<IADConfiguration>();
            if (c == null) return list;
            try { foreach (IADConfiguration cfg in c) if (cfg != null) list.Add(cfg); } catch { }
            return list;
        }

        private static IADOccurrences RootOccurrences(IADAssemblySession asm)
        {
            try { return asm != null ? asm.RootOccurrence?.Occurrences : null; } catch { return null; }
        }

        private static string OccName(IADOccurrence occ, int index)
        {
            try { string n = occ?.Name; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            // Unnamed occurrences get a 1-based label, so index 0 becomes Component1.
            return "Component" + (index + 1);
        }

        private static string SafeName(IADSession session)
        {
            try { string n = session.Name; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            return "model";
        }

        private static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "model";
            // Each invalid file-name character becomes an underscore, and surrounding spaces are
            // trimmed. For example, "A/B: v2 " becomes "A_B_ v2", and a name of only spaces ends
            // up empty.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }
    }

    /// <summary>
    /// Settings for one Export call. SelectedObjects holds indices into the root's direct
    /// occurrences, in the order Describe lists them in DocInfo.ObjectNames.
    /// </summary>
    public sealed class ExportOptions
    {
        public string Format = "stl";                  // "stl" or "3mf"
        public string Configuration = "";              // config NAME; "" = active config
        public bool ExportAllConfigs;                  // one run per configuration
        public double NormalDeviationDeg = 10.0;       // ExportSTL angular control
        public List<int> SelectedObjects = new List<int>();  // top-level occurrence positions; empty = whole model
        public bool OneFilePerObject;                  // assembly: one file per selected occurrence

        /// Quality preset -> Alibre's normal deviation in degrees (lower = finer).
        public static double NormalDeviationForQuality(string quality)
        {
            // Null or unrecognised presets fall back to the finest setting, 5 degrees.
            switch ((quality ?? "fine").ToLowerInvariant())
            {
                case "coarse": return 25.0;
                case "standard": return 12.0;
                default: return 5.0; // fine
            }
        }
    }

    /// <summary>What an export wrote: the files, in the temporary folder the caller deletes.</summary>
    public sealed class ExportResult
    {
        public string TempDir;
        public readonly List<string> Files = new List<string>();
    }

    /// <summary>Snapshot of the active session for the panel fields.</summary>
    public sealed class DocInfo
    {
        public bool HasSession;
        public bool IsPart;
        public bool IsAssembly;
        /// <summary>
        /// Only parts and assemblies count as exportable here, although Export itself accepts any
        /// design session.
        /// </summary>
        public bool CanExport { get { return HasSession && (IsPart || IsAssembly); } }

        public string Name = "";
        public readonly List<string> ConfigurationNames = new List<string>();
        public string ActiveConfiguration = "";
        public readonly List<string> ObjectNames = new List<string>();
        /// <summary>
        /// Describe sets this to Components for assemblies; other sessions keep the default.
        /// </summary>
        public string ObjectLabel = "Objects";
    }
}
