// Part of the stand-in for the script language (see ScriptInterpreter/ScriptLanguage.cs): the product's own interpreter is not available.
namespace Telbezo.Palplus.SampleLibrary.ScriptInterpreter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Telbezo.Palplus.Base.Exceptions;
    using Telbezo.Palplus.Base.ParameterFramework;
    using Telbezo.Palplus.SampleLibrary.Visitors;

    /// <summary>
    /// Context of a procedure or method: an environment and its error logger.
    /// </summary>
    public class ScriptContext : IScriptContext
    {
        /// <summary>
        /// Creates a context with a new logger and environment.
        /// </summary>
        public ScriptContext()
        {
            this.ErrorLogger = new ErrorLogger();
            this.Environment = new VisitorEnvironment(this.ErrorLogger);
        }

        /// <summary>The environment.</summary>
        public VisitorEnvironment Environment { get; set; }

        /// <summary>The error logger.</summary>
        public ErrorLogger ErrorLogger { get; private set; }
    }

    /// <summary>
    /// A procedure of the script language.
    /// </summary>
    public class Procedure : IProcedure
    {
        /// <summary>
        /// Creates a procedure from its entry point and text; the environment gets the entry procedure's parameters.
        /// </summary>
        public Procedure(string entryPoint, string text)
        {
            this.ProcedureScript = new ProcedureScript(entryPoint, text);
            this.Context = new ScriptContext();
            try
            {
                var entry = ScriptLanguage.Find(ScriptLanguage.ReadProcedures(text, entryPoint), entryPoint, 0);
                this.Context.Environment.ModuleEntryProcedure.AddRange(entry.Parameters.Select(p => new ParameterDescription(p)));
            }
            catch (PalException)
            {
                // Parse and Validate report the error later.
            }
        }

        /// <summary>Entry point name.</summary>
        public string Name
        {
            get { return this.ProcedureScript.EntryPointName; }
        }

        /// <summary>Name shown to users (the entry point).</summary>
        public string DisplayName
        {
            get { return this.Name; }
        }

        /// <summary>Context to parse and validate in.</summary>
        public IScriptContext Context { get; private set; }

        /// <summary>The script.</summary>
        public Script Script
        {
            get { return this.ProcedureScript; }
        }

        /// <summary>The script with its text.</summary>
        public ProcedureScript ProcedureScript { get; private set; }

        /// <summary>The script text.</summary>
        public string Text
        {
            get { return this.ProcedureScript.Text; }
        }
    }

    /// <summary>
    /// A method: a procedure with fixed parameter values that samples run.
    /// </summary>
    public class Method : Procedure, IMethod
    {
        /// <summary>
        /// Creates a method.
        /// </summary>
        public Method(string entryPoint, string text, IEnumerable<IParameterDescription> sampleListParameters,
            IEnumerable<IScriptParameter> methodParameters, ScriptReturnValueType returnValueType)
            : base(entryPoint, text)
        {
            this.SampleListParameters = (sampleListParameters ?? Enumerable.Empty<IParameterDescription>()).ToList();
            this.MethodParameters = (methodParameters ?? Enumerable.Empty<IScriptParameter>()).ToList();
            this.ReturnValueType = returnValueType;
        }

        /// <summary>The parameters each sample gives.</summary>
        public IList<IParameterDescription> SampleListParameters { get; private set; }

        /// <summary>Parameter values fixed by the method.</summary>
        public IList<IScriptParameter> MethodParameters { get; private set; }

        /// <summary>Return type of the entry point.</summary>
        public ScriptReturnValueType ReturnValueType { get; private set; }

        /// <summary>Hex SHA-1 of entry point and text.</summary>
        public string MethodHash
        {
            get { return this.ProcedureScript.Hash; }
        }
    }
}
