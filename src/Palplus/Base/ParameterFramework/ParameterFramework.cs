using System;

namespace Telbezo.Palplus.Base.ParameterFramework
{
    /// <summary>
    /// Parameter groups the machine fills in when it hands out a machine object.
    /// </summary>
    [Flags]
    public enum ParameterFragment
    {
        /// <summary>Base data and parameters.</summary>
        BaseAndParameters = 1,

        /// <summary>Settings.</summary>
        Settings = 2,

        /// <summary>Reports.</summary>
        Reports = 4,

        /// <summary>Parameters of the capabilities.</summary>
        CapabilityParameters = 8
    }

    /// <summary>
    /// An object whose parameters are read and written by name.
    /// </summary>
    public interface IParameterContainer
    {
        /// <summary>The value of the parameter, or null when it is not set.</summary>
        object GetValue(string name);

        /// <summary>Sets the value of the parameter.</summary>
        void SetValue(string name, object value);
    }

    /// <summary>
    /// Describes a parameter of a procedure.
    /// </summary>
    public interface IParameterDescription
    {
        /// <summary>Name of the parameter.</summary>
        string Name { get; }
    }
}
