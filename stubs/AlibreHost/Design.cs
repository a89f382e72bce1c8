// Stand-in for Alibre Design's design model: the CAD program can't be had here. A part session is
// one STL file (millimetres); an assembly session has one root occurrence per STL file, named
// after its file. Volume (cm³) and extents (cm) are computed from the meshes, and ExportSTL writes
// a binary STL of what is not hidden. Configurations only switch a name: the geometry is the same.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlibreX;
using EvsaVioAlibre.Export;

namespace AlibreHost
{
    public sealed class Configuration : IADConfiguration
    {
        public Configuration(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class ConfigurationList : IADConfigurations
    {
        public readonly List<Configuration> Items = new List<Configuration>();
        public int Count => Items.Count;
        public IADConfiguration Item(object name) =>
            Items.FirstOrDefault(c => c.Name == (string)name) ?? throw new ArgumentException("No configuration " + name);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class Occurrence : IADOccurrence
    {
        public Occurrence(string name, Mesh mesh) { Name = name; Mesh = mesh; }
        public string Name { get; }
        public bool IsHidden { get; set; }
        public readonly Mesh Mesh;
        public readonly OccurrenceList Children = new OccurrenceList();
        public IADOccurrences Occurrences => Children;
    }

    public sealed class OccurrenceList : IADOccurrences
    {
        public readonly List<Occurrence> Items = new List<Occurrence>();
        public int Count => Items.Count;
        public IADOccurrence Item(object name) =>
            Items.FirstOrDefault(o => o.Name == (string)name) ?? throw new ArgumentException("No occurrence " + name);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class Point : IADPoint
    {
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class PhysicalProperties : IADPhysicalProperties
    {
        private readonly Point _min, _max;
        public PhysicalProperties(double volumeCm3, Point min, Point max) { Volume = volumeCm3; _min = min; _max = max; }
        public double Volume { get; }
        public void GetExtents(out IADPoint min, out IADPoint max) { min = _min; max = _max; }
    }

    public abstract class DesignSession : IADDesignSession
    {
        private readonly ConfigurationList _configs = new ConfigurationList();
        private IADConfiguration _active;

        protected DesignSession(string name, IEnumerable<string> configurationNames)
        {
            Name = name;
            foreach (string c in configurationNames) _configs.Items.Add(new Configuration(c));
            if (_configs.Count == 0) _configs.Items.Add(new Configuration("Default"));
            _active = _configs.Items[0];
        }

        /// <summary>What the host hands to the add-on as the session identifier.</summary>
        public string Identifier => Name;
        public string Name { get; }
        public IADConfigurations Configurations => _configs;

        public IADConfiguration ActiveConfiguration
        {
            get => _active;
            set => _active = _configs.Items.Contains(value) ? value : throw new ArgumentException("Not a configuration of " + Name);
        }

        /// <summary>The meshes shown now (millimetres).</summary>
        protected abstract IEnumerable<Mesh> VisibleMeshes();

        public IADPhysicalProperties PhysicalProperties(ADAccuracySetting accuracy)
        {
            double volumeMm3 = 0;
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (var m in VisibleMeshes())
            {
                for (int t = 0; t < m.TriangleCount; t++)
                {
                    int a = m.Indices[t * 3], b = m.Indices[t * 3 + 1], c = m.Indices[t * 3 + 2];
                    // Signed volume of the tetrahedron from the origin: a · (b × c) / 6.
                    volumeMm3 += (m.V(a, 0) * ((double)m.V(b, 1) * m.V(c, 2) - (double)m.V(b, 2) * m.V(c, 1))
                                - m.V(a, 1) * ((double)m.V(b, 0) * m.V(c, 2) - (double)m.V(b, 2) * m.V(c, 0))
                                + m.V(a, 2) * ((double)m.V(b, 0) * m.V(c, 1) - (double)m.V(b, 1) * m.V(c, 0))) / 6.0;
                }
                if (!m.TryGetBounds(out float[] lo, out float[] hi)) continue;
                for (int k = 0; k < 3; k++) { min[k] = Math.Min(min[k], lo[k]); max[k] = Math.Max(max[k], hi[k]); }
            }
            if (min[0] > max[0]) return new PhysicalProperties(0, new Point(0, 0, 0), new Point(0, 0, 0));
            // The API's units: cubic centimetres and centimetres.
            return new PhysicalProperties(Math.Abs(volumeMm3) / 1000.0,
                new Point(min[0] / 10, min[1] / 10, min[2] / 10), new Point(max[0] / 10, max[1] / 10, max[2] / 10));
        }

        /// <summary>
        /// In this stub the three deviation and edge-length arguments are ignored, and the
        /// triangles are written exactly as they were loaded. Alibre's export uses them to
        /// tessellate the solid.
        /// </summary>
        public void ExportSTL(string filePath, double surfaceDeviation, double normalDeviation, double maxEdgeLength)
        {
            var meshes = VisibleMeshes().ToList();
            using (var w = new BinaryWriter(File.Create(filePath)))
            {
                w.Write(new byte[80]);
                w.Write((uint)meshes.Sum(m => m.TriangleCount));
                foreach (var m in meshes)
                    for (int t = 0; t < m.TriangleCount; t++)
                    {
                        m.TriangleNormal(t, out float nx, out float ny, out float nz);
                        w.Write(nx); w.Write(ny); w.Write(nz);
                        for (int v = 0; v < 3; v++)
                            for (int k = 0; k < 3; k++) w.Write(m.V(m.Indices[t * 3 + v], k));
                        w.Write((ushort)0);
                    }
            }
        }

        /// <summary>One STL file opens as a part, several as an assembly of them.</summary>
        public static DesignSession Open(IList<string> stlPaths, IEnumerable<string> configurationNames)
        {
            if (stlPaths.Count == 1)
                return new PartSession(Path.GetFileNameWithoutExtension(stlPaths[0]), ReadStl(stlPaths[0]), configurationNames);
            var asm = new AssemblySession("Assembly", configurationNames);
            foreach (string p in stlPaths)
                asm.Root.Children.Items.Add(new Occurrence(Path.GetFileNameWithoutExtension(p), ReadStl(p)));
            return asm;
        }

        private static Mesh ReadStl(string path) => StlReader.Read(File.ReadAllBytes(path));
    }

    public sealed class PartSession : DesignSession, IADPartSession
    {
        private readonly Mesh _mesh;
        public PartSession(string name, Mesh mesh, IEnumerable<string> configurationNames) : base(name, configurationNames) { _mesh = mesh; }
        protected override IEnumerable<Mesh> VisibleMeshes() { yield return _mesh; }
    }

    public sealed class AssemblySession : DesignSession, IADAssemblySession
    {
        public readonly Occurrence Root;
        public AssemblySession(string name, IEnumerable<string> configurationNames) : base(name, configurationNames)
        {
            Root = new Occurrence(name, null);
        }
        public IADOccurrence RootOccurrence => Root;
        protected override IEnumerable<Mesh> VisibleMeshes() =>
            Root.Children.Items.Where(o => !o.IsHidden).Select(o => o.Mesh);
    }
}
