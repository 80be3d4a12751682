using Telbezo.Palplus.PalPlusObjects.MachineObjects;

namespace Telbezo.Palplus.SampleLibrary.Resources
{
    /// <summary>
    /// A gas chromatograph, built from its GC machine object.
    /// </summary>
    public class GasChromatograph : Chromatograph
    {
        /// <summary>
        /// Creates the chromatograph of that name.
        /// </summary>
        public GasChromatograph(string name, GC gc, IMachineLayerAccess machineLayerAccess)
            : base(name, gc, machineLayerAccess)
        {
        }
    }
}
