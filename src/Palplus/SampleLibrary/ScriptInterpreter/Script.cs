// Part of the stand-in for the script language (see ScriptInterpreter/ScriptLanguage.cs): the product's own interpreter is not available.
namespace Telbezo.Palplus.SampleLibrary.ScriptInterpreter
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    using NLog;

    using Telbezo.Palplus.Base.Exceptions;
    using Telbezo.Palplus.PalPlusApi;

    /// <summary>
    /// A script in the stand-in script language (see ScriptLanguage.cs): parsing and validation.
    /// </summary>
    public abstract class Script
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(Script).FullName);
        private readonly object syncObject = new object();
        private IList<ScriptBlock> blocks = new List<ScriptBlock>();

        /// <summary>True once Parse succeeded.</summary>
        public bool IsParsed { get; private set; }

        /// <summary>Why parsing or validation failed; null when it did not.</summary>
        public string InvalidReason { get; private set; }

        /// <summary>The blocks of the parsed script, in order.</summary>
        public IList<ScriptBlock> Blocks
        {
            get { return this.blocks; }
        }

        /// <summary>Name of the entry procedure.</summary>
        public abstract string EntryPointName { get; }

        /// <summary>
        /// The text Parse reads; throws a PalException when there is none.
        /// </summary>
        protected internal abstract string GetTextToParse(IScriptContext context);

        /// <summary>
        /// The values of the text's $parameters, each of which must then have one; null leaves them open.
        /// </summary>
        protected internal virtual IDictionary<string, string> GetParameterValues()
        {
            return null;
        }

        /// <summary>
        /// Parses the script into blocks and applies its directives to the context's environment.
        /// Errors go to the error logger and InvalidReason.
        /// </summary>
        public bool Parse(IScriptContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            lock (this.syncObject)
            {
                try
                {
                    var procedures = ScriptLanguage.ReadProcedures(this.GetTextToParse(context), this.EntryPointName);
                    var entry = ScriptLanguage.Find(procedures, this.EntryPointName, 0);
                    var values = this.GetParameterValues();
                    var parsed = ScriptLanguage.BuildBlocks(ScriptLanguage.Flatten(procedures, this.EntryPointName, values, values != null));

                    var environment = context.Environment;
                    if (environment != null)
                    {
                        environment.IsOverlappable = parsed.IsOverlappable;
                        foreach (var declaration in parsed.Declarations)
                        {
                            environment.SchedulerDeclarations.Set(declaration.Key, declaration.Value);
                        }
                        environment.ModuleEntryProcedure.Clear();
                        environment.ModuleEntryProcedure.AddRange(entry.Parameters.Select(p => new ParameterDescription(p)));
                    }

                    this.blocks = parsed.Blocks;
                    this.IsParsed = true;
                    this.InvalidReason = null;
                    return true;
                }
                catch (PalException exception)
                {
                    this.IsParsed = false;
                    this.Fail(context, new[] { string.Format(CultureInfo.InvariantCulture, "Parse failed: {0}", exception.Message) });
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks each activity name against the machine's activity descriptions (Environment.MachineAccess).
        /// Parses first when needed. Errors go to the error logger and InvalidReason.
        /// </summary>
        public bool Validate(IScriptContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (!this.IsParsed && !this.Parse(context))
            {
                return false;
            }

            lock (this.syncObject)
            {
                var machineAccess = context.Environment != null ? context.Environment.MachineAccess : null;
                if (machineAccess == null)
                {
                    this.Fail(context, new[] { "Validation failed: no machine access to check the activities against." });
                    return false;
                }

                var errors = new List<string>();
                foreach (var activity in this.blocks.SelectMany(b => b.Activities))
                {
                    IActivityDescriptionData description = null;
                    try
                    {
                        description = machineAccess.GetActivityDescription(activity.Name);
                    }
                    catch (PalException exception)
                    {
                        logger.Debug(string.Format(CultureInfo.InvariantCulture, "Activity '{0}' not available: {1}", activity.Name, exception.Message));
                    }
                    if (description == null)
                    {
                        errors.Add(string.Format(CultureInfo.InvariantCulture, "Line {0}: unknown activity '{1}'.", activity.Line, activity.Name));
                    }
                }

                if (errors.Count > 0)
                {
                    this.Fail(context, errors);
                    return false;
                }

                this.InvalidReason = null;
                return true;
            }
        }

        /// <summary>
        /// Forgets the parse result, for example when the text changed.
        /// </summary>
        protected void ResetParseState()
        {
            lock (this.syncObject)
            {
                this.IsParsed = false;
                this.blocks = new List<ScriptBlock>();
            }
        }

        /// <summary>
        /// Hex SHA-1 of a text.
        /// </summary>
        protected static string ComputeHash(string text)
        {
            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return string.Concat(hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        private void Fail(IScriptContext context, IEnumerable<string> errors)
        {
            var errorLogger = context.ErrorLogger;
            var environmentLogger = context.Environment != null ? context.Environment.ErrorLogger : null;
            bool first = true;
            foreach (var error in errors)
            {
                if (first)
                {
                    this.InvalidReason = error;
                    first = false;
                }
                if (errorLogger != null)
                {
                    errorLogger.AddError(error);
                }
                if (environmentLogger != null && environmentLogger != errorLogger)
                {
                    environmentLogger.AddError(error);
                }
            }
        }
    }

    /// <summary>
    /// The script of a procedure or method: a text and its entry procedure.
    /// </summary>
    public class ProcedureScript : Script
    {
        private readonly string entryPoint;

        /// <summary>
        /// Creates the script.
        /// </summary>
        public ProcedureScript(string entryPoint, string text)
        {
            if (string.IsNullOrEmpty(entryPoint))
            {
                throw new ArgumentNullException("entryPoint");
            }
            this.entryPoint = entryPoint;
            this.Text = text ?? string.Empty;
        }

        /// <summary>The script text.</summary>
        public string Text { get; private set; }

        /// <summary>Name of the entry procedure.</summary>
        public override string EntryPointName
        {
            get { return this.entryPoint; }
        }

        /// <summary>Hex SHA-1 of entry point and text.</summary>
        public string Hash
        {
            get { return ComputeHash(this.entryPoint + "\n" + this.Text); }
        }

        /// <summary>The text.</summary>
        protected internal override string GetTextToParse(IScriptContext context)
        {
            return this.Text;
        }
    }

    /// <summary>
    /// The script of a sample: the method source, its parameters and, once prepared, the runnable text.
    /// </summary>
    public class SampleScript : Script
    {
        private string plainTextScript;

        /// <summary>
        /// Creates the script of a sample.
        /// </summary>
        public SampleScript(ScriptSource source, IEnumerable<IScriptParameter> methodParameters,
            IEnumerable<IScriptParameter> sampleListParameters, ScriptReturnValueType returnValueType)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            this.Source = source;
            this.MethodParameters = (methodParameters ?? Enumerable.Empty<IScriptParameter>()).ToList();
            this.SampleListParameters = (sampleListParameters ?? Enumerable.Empty<IScriptParameter>()).ToList();
            this.ReturnValueType = returnValueType;

            var plain = source as PlainTextScriptSource;
            var encrypted = source as EncryptedScriptSource;
            string hashed = plain != null ? plain.Data : (encrypted != null ? Convert.ToBase64String(encrypted.Data.Data) : string.Empty);
            this.MethodHash = ComputeHash(source.EntryPoint + "\n" + hashed);
        }

        /// <summary>Name of the method (its entry point).</summary>
        public string MethodName
        {
            get { return this.Source.EntryPoint; }
        }

        /// <summary>Hex SHA-1 of the method text.</summary>
        public string MethodHash { get; private set; }

        /// <summary>The method source.</summary>
        public ScriptSource Source { get; private set; }

        /// <summary>Parameter values fixed by the method.</summary>
        public IEnumerable<IScriptParameter> MethodParameters { get; private set; }

        /// <summary>Parameter values of this sample.</summary>
        public IEnumerable<IScriptParameter> SampleListParameters { get; private set; }

        /// <summary>Return type of the entry point.</summary>
        public ScriptReturnValueType ReturnValueType { get; private set; }

        /// <summary>True when the job has waits other samples can use.</summary>
        public bool HasOverlappingWaits { get; set; }

        /// <summary>The runnable text; setting it drops an earlier parse.</summary>
        public string PlainTextScript
        {
            get { return this.plainTextScript; }
            set
            {
                this.plainTextScript = value;
                this.ResetParseState();
            }
        }

        /// <summary>Name of the entry procedure.</summary>
        public override string EntryPointName
        {
            get { return this.Source.EntryPoint; }
        }

        /// <summary>
        /// The sample's parameter values: method values, overridden by sample-list values of the same name.
        /// </summary>
        protected internal override IDictionary<string, string> GetParameterValues()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in this.MethodParameters.Concat(this.SampleListParameters))
            {
                values[parameter.Name] = ScriptLanguage.FormatValue(parameter.Value);
            }
            return values;
        }

        /// <summary>
        /// The runnable text when prepared, else the method source.
        /// </summary>
        protected internal override string GetTextToParse(IScriptContext context)
        {
            if (!string.IsNullOrEmpty(this.plainTextScript))
            {
                return this.plainTextScript;
            }

            var plain = this.Source as PlainTextScriptSource;
            if (plain != null)
            {
                return plain.Data;
            }

            var encrypted = (EncryptedScriptSource)this.Source;
            if (!string.IsNullOrEmpty(encrypted.DecryptedData))
            {
                return encrypted.DecryptedData;
            }
            var sampleContext = context as ISampleContext;
            string cached;
            if (sampleContext != null && sampleContext.ScriptCache.TryGet(this.MethodHash, out cached))
            {
                return cached;
            }
            throw new PalInvalidOperationException("The encrypted script is not decrypted yet.");
        }
    }

    /// <summary>
    /// A script parameter value.
    /// </summary>
    public class ScriptParameter : IScriptParameter
    {
        /// <summary>
        /// A value without unit.
        /// </summary>
        public ScriptParameter(string name, object value)
            : this(name, value, null)
        {
        }

        /// <summary>
        /// A number with a unit (unit null: no unit).
        /// </summary>
        public ScriptParameter(string name, object value, string unit)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            this.Name = name;
            this.Unit = unit;
            this.HasUnit = unit != null;
            this.Value = this.HasUnit ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : value;
        }

        /// <summary>Name.</summary>
        public string Name { get; private set; }

        /// <summary>Value (a boxed double when HasUnit).</summary>
        public object Value { get; private set; }

        /// <summary>True when the value has a unit.</summary>
        public bool HasUnit { get; private set; }

        /// <summary>The unit, or null.</summary>
        public string Unit { get; private set; }
    }

    /// <summary>
    /// A parameter of a procedure.
    /// </summary>
    public class ParameterDescription : Telbezo.Palplus.Base.ParameterFramework.IParameterDescription
    {
        /// <summary>
        /// Creates the description.
        /// </summary>
        public ParameterDescription(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            this.Name = name;
        }

        /// <summary>Name.</summary>
        public string Name { get; private set; }
    }
}
