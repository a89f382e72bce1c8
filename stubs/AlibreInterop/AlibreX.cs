// Stand-in for Alibre Design's automation interop (namespace AlibreX): the CAD program can't be
// had here, so these are only the types and members that the EvsaVio add-on uses. The stand-in
// host (stubs/AlibreHost) implements them over a plain STL design model.
using System.Collections;

namespace AlibreX
{
    public enum ADAccuracySetting { igAccuracySystemDefault }

    public interface IAutomationHook { object Root { get; } }

    public interface IADRoot { IADSessions Sessions { get; } }

    public interface IADSessions { IADSession Item(object sessionIdentifier); }

    public interface IADSession { string Name { get; } }

    public interface IADDesignSession : IADSession
    {
        IADConfigurations Configurations { get; }
        IADConfiguration ActiveConfiguration { get; set; }
        IADPhysicalProperties PhysicalProperties(ADAccuracySetting accuracy);
        void ExportSTL(string filePath, double surfaceDeviation, double normalDeviation, double maxEdgeLength);
    }

    public interface IADPartSession : IADDesignSession { }

    public interface IADAssemblySession : IADDesignSession { IADOccurrence RootOccurrence { get; } }

    public interface IADOccurrence
    {
        string Name { get; }
        bool IsHidden { get; set; }
        IADOccurrences Occurrences { get; }
    }

    public interface IADOccurrences : IEnumerable
    {
        int Count { get; }
        IADOccurrence Item(object name);
    }

    public interface IADConfigurations : IEnumerable
    {
        int Count { get; }
        IADConfiguration Item(object name);
    }

    public interface IADConfiguration { string Name { get; } }

    public interface IADPhysicalProperties
    {
        double Volume { get; }
        void GetExtents(out IADPoint min, out IADPoint max);
    }

    public interface IADPoint
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
    }
}
