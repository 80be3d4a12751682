using Telbezo.Palplus.PalPlusApi;

using GC = Telbezo.Palplus.PalPlusObjects.MachineObjects.GC;
using LC = Telbezo.Palplus.PalPlusObjects.MachineObjects.LC;

namespace Telbezo.Palplus.PalPlusObjects
{
    /// <summary>
    /// Builds typed views over machine objects.
    /// </summary>
    public static class MachineObjectFactory
    {
        /// <summary>
        /// The typed view of type T (GC or LC) over the machine object.
        /// </summary>
        public static T Create<T>(IMachineObjectData data) where T : class
        {
            if (data == null)
            {
                throw new System.ArgumentNullException("data");
            }

            if (typeof(T) == typeof(GC))
            {
                return new GC(data) as T;
            }

            if (typeof(T) == typeof(LC))
            {
                return new LC(data) as T;
            }

            throw new System.ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "No machine object type '{0}'.", typeof(T).Name));
        }
    }
}
