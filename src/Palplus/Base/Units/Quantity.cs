using System.Globalization;

namespace Telbezo.Palplus.Base.Units
{
    /// <summary>
    /// A value with a unit.
    /// </summary>
    public class Quantity
    {
        /// <summary>
        /// Creates a quantity.
        /// </summary>
        public Quantity(double value, string unit)
        {
            this.Value = value;
            this.Unit = unit ?? string.Empty;
        }

        /// <summary>The value.</summary>
        public double Value { get; private set; }

        /// <summary>The unit.</summary>
        public string Unit { get; private set; }

        /// <summary>
        /// The value and the unit, invariant culture, for example "2.5 ml".
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}", this.Value, this.Unit);
        }
    }
}
