// Part of the stand-in for the script language (see ScriptInterpreter/ScriptLanguage.cs): the product's own interpreter is not available.
namespace Telbezo.Palplus.SampleLibrary.ScriptInterpreter
{
    using System;

    using Telbezo.Palplus.PalPlusApi;

    /// <summary>
    /// Where a script's text comes from.
    /// </summary>
    public abstract class ScriptSource
    {
        /// <summary>
        /// Creates a source with its entry procedure.
        /// </summary>
        protected ScriptSource(string entryPoint)
        {
            if (string.IsNullOrEmpty(entryPoint))
            {
                throw new ArgumentNullException("entryPoint");
            }
            this.EntryPoint = entryPoint;
        }

        /// <summary>Name of the entry procedure.</summary>
        public string EntryPoint { get; private set; }
    }

    /// <summary>
    /// A script given as plain text.
    /// </summary>
    public class PlainTextScriptSource : ScriptSource
    {
        /// <summary>
        /// Creates the source.
        /// </summary>
        public PlainTextScriptSource(string entryPoint, string data)
            : base(entryPoint)
        {
            this.Data = data;
        }

        /// <summary>The script text.</summary>
        public string Data { get; private set; }
    }

    /// <summary>
    /// A script the machine decrypts.
    /// </summary>
    public class EncryptedScriptSource : ScriptSource
    {
        /// <summary>
        /// Creates the source.
        /// </summary>
        public EncryptedScriptSource(string entryPoint, EncryptedData data)
            : base(entryPoint)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            this.Data = data;
        }

        /// <summary>The encrypted script.</summary>
        public EncryptedData Data { get; private set; }

        /// <summary>The text once decrypted; null before.</summary>
        public string DecryptedData { get; set; }
    }
}
