namespace Telbezo.Palplus.SampleLibrary
{
    using Telbezo.Palplus.SampleLibrary.ScriptInterpreter;

    /// <summary>
    /// A script procedure.
    /// </summary>
    public interface IProcedure
    {
        /// <summary>Entry point name.</summary>
        string Name { get; }

        /// <summary>Name shown to users.</summary>
        string DisplayName { get; }

        /// <summary>Context to parse and validate in.</summary>
        IScriptContext Context { get; }

        /// <summary>The script.</summary>
        Script Script { get; }
    }

    /// <summary>
    /// A method: a procedure a sample runs.
    /// </summary>
    public interface IMethod : IProcedure
    {
    }

    /// <summary>
    /// A parameter value handed to a script.
    /// </summary>
    public interface IScriptParameter
    {
        /// <summary>Name.</summary>
        string Name { get; }

        /// <summary>Value: a boxed double when HasUnit, else any value (e.g. a MachineObjectReference).</summary>
        object Value { get; }

        /// <summary>True when Value is a number with a unit.</summary>
        bool HasUnit { get; }

        /// <summary>The unit.</summary>
        string Unit { get; }
    }
}
