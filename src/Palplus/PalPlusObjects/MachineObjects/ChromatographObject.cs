using System.Collections.Generic;
using System.Linq;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.PalPlusApi;

namespace Telbezo.Palplus.PalPlusObjects.MachineObjects
{
    /// <summary>
    /// Typed view over a chromatograph machine object. Reads the parameters "ReadySignal" and
    /// "InjectedSignals" each time they are asked for.
    /// </summary>
    public abstract class ChromatographObject
    {
        /// <summary>
        /// Creates the view over the machine object.
        /// </summary>
        protected ChromatographObject(IMachineObjectData data)
        {
            if (data == null)
            {
                throw new System.ArgumentNullException("data");
            }

            this.Data = data;
        }

        /// <summary>The machine object.</summary>
        public IMachineObjectData Data { get; private set; }

        /// <summary>The ready signal object; null when not configured.</summary>
        public MachineObjectReference ReadySignal
        {
            get { return this.Data.GetValue("ReadySignal") as MachineObjectReference; }
        }

        /// <summary>The injected signal objects; empty when none are configured.</summary>
        public IList<MachineObjectReference> InjectedSignals
        {
            get
            {
                var signals = this.Data.GetValue("InjectedSignals") as IEnumerable<MachineObjectReference>;
                return signals != null ? signals.ToList() : new List<MachineObjectReference>();
            }
        }
    }

    /// <summary>
    /// A gas chromatograph machine object.
    /// </summary>
    public class GC : ChromatographObject
    {
        /// <summary>
        /// Creates the view over the machine object.
        /// </summary>
        public GC(IMachineObjectData data)
            : base(data)
        {
        }
    }

    /// <summary>
    /// A liquid chromatograph machine object.
    /// </summary>
    public class LC : ChromatographObject
    {
        /// <summary>
        /// Creates the view over the machine object.
        /// </summary>
        public LC(IMachineObjectData data)
            : base(data)
        {
        }
    }
}
