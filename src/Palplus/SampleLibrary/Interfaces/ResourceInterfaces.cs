using System.Collections.Generic;

using Telbezo.Palplus.SampleLibrary.Resources;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.SampleLibrary
{
    /// <summary>
    /// Access to the scheduler's resources: robot arms, overlapping targets, chromatographs and data systems.
    /// </summary>
    public interface IResourceAccess
    {
        /// <summary>The data system of the client, or null.</summary>
        DataSystem GetDataSystem(string clientId);

        /// <summary>Adds the data system of the client, or returns the existing one.</summary>
        DataSystem AddDataSystem(string clientId);

        /// <summary>Robot arms, overlapping targets and chromatographs.</summary>
        IEnumerable<Resource> GetAvailableResources();

        /// <summary>The chromatograph of that name.</summary>
        IChromatograph GetChromatograph(string name);

        /// <summary>The overlapping targets.</summary>
        IEnumerable<Resource> GetOverlappingTargets();
    }

    /// <summary>
    /// Read-only description of a resource.
    /// </summary>
    public interface IResourceDescription
    {
        /// <summary>Identifier of the resource.</summary>
        string Identifier { get; }

        /// <summary>Kind of the resource.</summary>
        ResourceType ResourceType { get; }

        /// <summary>Number of positions on the resource.</summary>
        int PositionCount { get; }
    }

    /// <summary>
    /// Where a statement stands in the script source.
    /// </summary>
    public interface ISourceBounds
    {
    }
}
