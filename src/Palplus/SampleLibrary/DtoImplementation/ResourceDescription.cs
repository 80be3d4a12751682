using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.SampleLibrary.DtoImplementation
{
    /// <summary>
    /// Description of a resource of a schedule.
    /// </summary>
    public class ResourceDescription : IResourceDescription
    {
        /// <summary>
        /// Creates the description.
        /// </summary>
        public ResourceDescription(string identifier, ResourceType resourceType, int positionCount)
        {
            this.Identifier = identifier;
            this.ResourceType = resourceType;
            this.PositionCount = positionCount;
        }

        /// <summary>Identifier of the resource.</summary>
        public string Identifier { get; private set; }

        /// <summary>Kind of the resource.</summary>
        public ResourceType ResourceType { get; private set; }

        /// <summary>Number of positions on the resource.</summary>
        public int PositionCount { get; private set; }
    }
}
