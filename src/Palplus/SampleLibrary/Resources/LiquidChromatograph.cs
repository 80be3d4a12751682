using Telbezo.Palplus.PalPlusObjects.MachineObjects;

namespace Telbezo.Palplus.SampleLibrary.Resources
{
    /// <summary>
    /// A liquid chromatograph, built from its LC machine object.
    /// </summary>
    public class LiquidChromatograph : Chromatograph
    {
        /// <summary>
        /// Creates the chromatograph of that name.
        /// </summary>
        public LiquidChromatograph(string name, LC lc, IMachineLayerAccess machineLayerAccess)
            : base(name, lc, machineLayerAccess)
        {
        }
    }
}
