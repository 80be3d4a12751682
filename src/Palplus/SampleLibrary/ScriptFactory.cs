// Part of the stand-in for the script language (see ScriptInterpreter/ScriptLanguage.cs): the product's own interpreter is not available.
namespace Telbezo.Palplus.SampleLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    using Telbezo.Palplus.Base.Exceptions;
    using Telbezo.Palplus.Base.ParameterFramework;
    using Telbezo.Palplus.SampleLibrary.ScriptInterpreter;

    /// <summary>
    /// Creates procedures and methods and the runnable script of a sample, in the stand-in script
    /// language (see ScriptInterpreter/ScriptLanguage.cs).
    /// </summary>
    public static class ScriptFactory
    {
        /// <summary>
        /// Loads the grammar. The stand-in language needs none, so this does nothing.
        /// </summary>
        public static void LoadGrammar()
        {
        }

        /// <summary>
        /// The runnable script of a sample: the entry procedure with calls inlined and $parameters
        /// replaced by their values (invariant culture). Throws a PalException when that fails.
        /// </summary>
        public static string GenerateRunnableScript(string sampleId, string source, string entryPoint,
            Dictionary<string, object> parameters, ScriptReturnValueType returnValueType)
        {
            // Both ReadProcedures, when naming a text without procedure lines, and Flatten, when
            // looking up the start, depend on the entry point, so a missing one is reported here
            // together with the sample id.
            if (string.IsNullOrEmpty(entryPoint))
            {
                throw new PalInvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Sample '{0}': no entry point.", sampleId));
            }

            // Keys ignore case, as do the $name lookups in Substitute, so a parameter named volume
            // fills $Volume. Each value is turned into script text once; when two keys differ only
            // in case, the later one wins.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    values[parameter.Key] = ScriptLanguage.FormatValue(parameter.Value);
                }
            }

            // The order of these steps matters. Reading comes first. Inlining is strict, so any
            // $name without a value throws. BuildBlocks runs only for its checks of block, wait
            // and activity lines: its result is not used. The flat statements are then written
            // out. For example, {Volume=2.5} turns "Dispense Volume=$Volume" into "Dispense
            // Volume=2.5".
            var procedures = ScriptLanguage.ReadProcedures(source, entryPoint);
            var statements = ScriptLanguage.Flatten(procedures, entryPoint, values, true);
            ScriptLanguage.BuildBlocks(statements);
            return ScriptLanguage.WriteRunnable(sampleId, entryPoint, returnValueType, statements);
        }

        /// <summary>
        /// A procedure from its text.
        /// </summary>
        public static IProcedure CreateProcedureFromScript(string entryPoint, string script)
        {
            return new Procedure(entryPoint, script);
        }

        /// <summary>
        /// A procedure that calls the sub-procedures in order, each with its parameter values.
        /// </summary>
        public static IProcedure CreateProcedureFromSubprocedures(string name, IEnumerable<IParameterDescription> parameters,
            IEnumerable<IDictionary<string, object>> subProceduresParameterValues, IEnumerable<ScriptReturnValueType> returnValueTypes,
            IEnumerable<IProcedure> subProcedures)
        {
            // An empty name is rejected with ArgumentNullException as well.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            if (subProcedures == null)
            {
                throw new ArgumentNullException("subProcedures");
            }

            // Both lists are indexed by position: the i-th dictionary gives the arguments of the
            // i-th sub-procedure. A missing or null dictionary gives a call with no arguments.
            var subs = subProcedures.ToList();
            var values = (subProceduresParameterValues ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
            var builder = new StringBuilder();
            // The result is a wrapper procedure with one call line per sub-procedure, such as "
            // call Mix Volume=2.5 Mode=fast". Each value goes through FormatValue.
            builder.AppendFormat(CultureInfo.InvariantCulture, "procedure {0}({1})", name,
                string.Join(", ", (parameters ?? Enumerable.Empty<IParameterDescription>()).Select(p => p.Name))).Append('\n');
            for (int i = 0; i < subs.Count; i++)
            {
                builder.Append("    call ").Append(subs[i].Name);
                if (i < values.Count && values[i] != null)
                {
                    foreach (var value in values[i])
                    {
                        builder.Append(' ').Append(value.Key).Append('=').Append(ScriptLanguage.FormatValue(value.Value));
                    }
                }
                builder.Append('\n');
            }
            builder.Append("end").Append('\n');

            // Every procedure of every sub text is copied after the wrapper so the calls resolve
            // within one text. The set starts with the wrapper's own name, so a sub procedure of
            // that name is dropped rather than causing "defined twice". For a name found in
            // several subs, the first copy is kept.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name };
            foreach (var sub in subs)
            {
                // TextOf throws for any procedure that is not a Procedure instance.
                foreach (var procedure in ScriptLanguage.ReadProcedures(TextOf(sub), sub.Name))
                {
                    if (written.Add(procedure.Name))
                    {
                        builder.AppendFormat(CultureInfo.InvariantCulture, "procedure {0}({1})", procedure.Name, string.Join(", ", procedure.Parameters)).Append('\n');
                        foreach (var line in procedure.Body)
                        {
                            // Body lines were stored by ReadProcedures already trimmed and without
                            // comments. They include any loose @ lines of the sub text, which
                            // ReadProcedures put at the top of every body.
                            builder.Append("    ").Append(line.Text).Append('\n');
                        }
                        builder.Append("end").Append('\n');
                    }
                }
            }

            return new Procedure(name, builder.ToString());
        }

        /// <summary>
        /// A method from its text; the entry procedure's parameters are the sample-list parameters.
        /// </summary>
        public static IMethod CreateMethodFromScript(string entryPoint, string script)
        {
            // This default lets a script that fails to parse still become a Method with no
            // sample-list parameters.
            IEnumerable<IParameterDescription> sampleListParameters = Enumerable.Empty<IParameterDescription>();
            try
            {
                var entry = ScriptLanguage.Find(ScriptLanguage.ReadProcedures(script, entryPoint), entryPoint, 0);
                sampleListParameters = entry.Parameters.Select(p => new ParameterDescription(p)).ToList();
            }
            catch (PalException)
            {
                // Parse and Validate report the error later.
            }
            return new Method(entryPoint, script, sampleListParameters, null, ScriptReturnValueType.Void);
        }

        /// <summary>
        /// A method that runs a procedure with fixed parameter values; the other parameters come from each sample.
        /// </summary>
        public static IMethod CreateMethodFromProcedure(string entryPoint, IEnumerable<IParameterDescription> sampleListParameters,
            IDictionary<string, object> methodParameterValues, ScriptReturnValueType returnValueType, IProcedure procedure)
        {
            if (procedure == null)
            {
                throw new ArgumentNullException("procedure");
            }

            string text = TextOf(procedure);
            // The fixed values become script parameters of the method; a null dictionary gives
            // none.
            var methodParameters = (methodParameterValues ?? new Dictionary<string, object>())
                .Select(v => (IScriptParameter)new ScriptParameter(v.Key, v.Value)).ToList();

            // When the entry point differs from the procedure name (ignoring case), a wrapper
            // named entryPoint is put in front of the procedure text. Its parameters are the
            // sample-list parameters. It passes each parameter of the called procedure on by name,
            // so Dispense(Volume) gives "call Dispense Volume=$Volume", and $Volume is filled when
            // the script is generated.
            if (!string.Equals(entryPoint, procedure.Name, StringComparison.OrdinalIgnoreCase))
            {
                var called = ScriptLanguage.Find(ScriptLanguage.ReadProcedures(text, procedure.Name), procedure.Name, 0);
                var builder = new StringBuilder();
                builder.AppendFormat(CultureInfo.InvariantCulture, "procedure {0}({1})", entryPoint,
                    string.Join(", ", (sampleListParameters ?? Enumerable.Empty<IParameterDescription>()).Select(p => p.Name))).Append('\n');
                builder.Append("    call ").Append(procedure.Name);
                foreach (var parameter in called.Parameters)
                {
                    builder.Append(' ').Append(parameter).Append("=$").Append(parameter);
                }
                // The original text follows the wrapper, so the call finds the procedure in the
                // same text.
                builder.Append('\n').Append("end").Append('\n').Append(text);
                text = builder.ToString();
            }

            return new Method(entryPoint, text, sampleListParameters, methodParameters, returnValueType);
        }

        private static string TextOf(IProcedure procedure)
        {
            // Only Procedure carries its text, so any other IProcedure implementation throws
            // PalInvalidOperationException.
            var known = procedure as Procedure;
            if (known == null)
            {
                throw new PalInvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Procedure '{0}' was not created by the ScriptFactory.", procedure.Name));
            }
            return known.Text;
        }
    }
}
