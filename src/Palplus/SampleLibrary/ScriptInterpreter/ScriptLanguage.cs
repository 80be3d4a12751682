// Stand-in for the script language: the product's own interpreter is not available, so scripts use this
// small line-based language instead. One statement per line, '#' starts a comment:
//   procedure Name(P1, P2) ... end        a procedure; the entry point is one of them
//   block <ActionBlockType> <ResourceType> starts an action block
//   <Activity> Key=Value ...              runs one machine activity ($P1 is replaced by the parameter's value)
//   wait <seconds>                        a wait block of its own
//   call <Procedure> Key=Value ...        inlines another procedure of the same text
//   @overlappable                         the script may overlap with others
//   @declare Name=Value                   a scheduler declaration
// @ lines outside the procedures apply to every procedure of the text.
namespace Telbezo.Palplus.SampleLibrary.ScriptInterpreter
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    using Telbezo.Palplus.Base.Exceptions;
    using Telbezo.Palplus.SampleLibrary.TimingInformation;

    /// <summary>
    /// A syntax or resolution error of a script.
    /// </summary>
    public class ScriptSyntaxException : PalException
    {
        /// <summary>
        /// Creates the error for a line (0 when no line).
        /// </summary>
        public ScriptSyntaxException(int line, string message)
            : base(line > 0 ? string.Format(CultureInfo.InvariantCulture, "Line {0}: {1}", line, message) : message)
        {
        }
    }

    /// <summary>
    /// The stand-in script language: reading procedures, inlining calls, building blocks.
    /// </summary>
    internal static class ScriptLanguage
    {
        /// <summary>
        /// This bounds inlining depth. The entry procedure is depth 0, and a call at depth 17
        /// throws, which is how a recursive call is stopped.
        /// </summary>
        private const int MaxCallDepth = 16;
        /// <summary>
        /// A name starts with a letter or underscore and may hold word characters and dots. The
        /// parenthesised list is optional, so "procedure Main" has no parameters and group 2 is
        /// empty.
        /// </summary>
        private static readonly Regex HeaderRegex = new Regex(@"^procedure\s+([A-Za-z_][\w\.]*)\s*(?:\(([^)]*)\))?\s*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// This checks parameter names and activity names.
        /// </summary>
        private static readonly Regex NameRegex = new Regex(@"^[A-Za-z_][\w\.]*$");
        /// <summary>
        /// Variable names hold no dots, so in "$Rack.Slot" only $Rack is replaced.
        /// </summary>
        private static readonly Regex VariableRegex = new Regex(@"\$([A-Za-z_]\w*)");

        /// <summary>
        /// The 1-based line number of the source text goes with each line, so errors raised after
        /// inlining still point at the line where the statement was written.
        /// </summary>
        internal sealed class SourceLine
        {
            public SourceLine(int number, string text)
            {
                this.Number = number;
                this.Text = text;
            }

            public int Number { get; private set; }

            public string Text { get; private set; }
        }

        /// <summary>
        /// Body lines are trimmed and free of comments. Loose @ lines of the text are put first.
        /// </summary>
        internal sealed class ProcedureText
        {
            public ProcedureText(string name, IList<string> parameters)
            {
                this.Name = name;
                this.Parameters = parameters;
                this.Body = new List<SourceLine>();
            }

            public string Name { get; private set; }

            public IList<string> Parameters { get; private set; }

            public IList<SourceLine> Body { get; private set; }
        }

        /// <summary>
        /// This holds what BuildBlocks collects: blocks in their order, the overlappable flag and
        /// declarations in their order.
        /// </summary>
        internal sealed class ParsedScript
        {
            public ParsedScript()
            {
                this.Blocks = new List<ScriptBlock>();
                this.Declarations = new List<KeyValuePair<string, string>>();
            }

            public IList<ScriptBlock> Blocks { get; private set; }

            public bool IsOverlappable { get; set; }

            public IList<KeyValuePair<string, string>> Declarations { get; private set; }
        }

        /// <summary>
        /// Reads the procedures of a text. A text without procedure lines is one procedure named defaultName.
        /// </summary>
        public static IList<ProcedureText> ReadProcedures(string text, string defaultName)
        {
            var procedures = new List<ProcedureText>();
            ProcedureText current = null;
            var looseLines = new List<SourceLine>();
            // Only '\n' splits lines; a '\r' left over from CRLF is removed by the Trim below.
            var lines = (text ?? string.Empty).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                int number = i + 1;
                // The comment is stripped before the blank check, so a line holding only a comment
                // is skipped.
                string line = StripComment(lines[i]).Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                // Only the first word decides a header, so "procedure" followed by anything is
                // checked against HeaderRegex. "end" must be the whole line.
                string keyword = FirstWord(line);
                if (string.Equals(keyword, "procedure", StringComparison.OrdinalIgnoreCase))
                {
                    // Procedures cannot nest: a second header before "end" means the first one is
                    // unfinished.
                    if (current != null)
                    {
                        throw new ScriptSyntaxException(number, string.Format(CultureInfo.InvariantCulture, "procedure '{0}' has no 'end'.", current.Name));
                    }
                    var match = HeaderRegex.Match(line);
                    if (!match.Success)
                    {
                        throw new ScriptSyntaxException(number, "invalid procedure header.");
                    }
                    // Empty entries are dropped, so "procedure Mix(A, B ,)" has the parameters A
                    // and B.
                    var parameters = match.Groups[2].Value.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                    foreach (var parameter in parameters)
                    {
                        if (!NameRegex.IsMatch(parameter))
                        {
                            throw new ScriptSyntaxException(number, string.Format(CultureInfo.InvariantCulture, "invalid parameter name '{0}'.", parameter));
                        }
                    }
                    current = new ProcedureText(match.Groups[1].Value, parameters);
                }
                else if (string.Equals(line, "end", StringComparison.OrdinalIgnoreCase))
                {
                    if (current == null)
                    {
                        throw new ScriptSyntaxException(number, "'end' without procedure.");
                    }
                    // Duplicate names are checked when a procedure closes, ignoring case.
                    if (procedures.Any(p => string.Equals(p.Name, current.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new ScriptSyntaxException(number, string.Format(CultureInfo.InvariantCulture, "procedure '{0}' is defined twice.", current.Name));
                    }
                    procedures.Add(current);
                    current = null;
                }
                else if (current != null)
                {
                    current.Body.Add(new SourceLine(number, line));
                }
                else
                {
                    looseLines.Add(new SourceLine(number, line));
                }
            }

            if (current != null)
            {
                // An unclosed procedure at the end of the text is reported at the last line.
                throw new ScriptSyntaxException(lines.Length, string.Format(CultureInfo.InvariantCulture, "procedure '{0}' has no 'end'.", current.Name));
            }
            // A text without procedures becomes one procedure named defaultName that holds all its
            // lines. An empty or comment-only text gives an empty list, and a later Find then
            // reports "not found".
            if (procedures.Count == 0)
            {
                if (looseLines.Count > 0)
                {
                    var implicitProcedure = new ProcedureText(defaultName, new List<string>());
                    foreach (var looseLine in looseLines)
                    {
                        implicitProcedure.Body.Add(looseLine);
                    }
                    procedures.Add(implicitProcedure);
                }
                return procedures;
            }

            // Once procedures exist, only @ directives may stand outside them.
            var statement = looseLines.FirstOrDefault(l => !l.Text.StartsWith("@", StringComparison.Ordinal));
            if (statement != null)
            {
                throw new ScriptSyntaxException(statement.Number, "statement outside of a procedure.");
            }
            // Inserting from the last loose line to the first keeps their original order at the
            // top of every body. The same SourceLine objects are shared by all procedures.
            foreach (var procedure in procedures)
            {
                for (int i = looseLines.Count - 1; i >= 0; i--)
                {
                    procedure.Body.Insert(0, looseLines[i]);
                }
            }
            return procedures;
        }

        /// <summary>
        /// The procedure of that name, or a ScriptSyntaxException.
        /// </summary>
        public static ProcedureText Find(IList<ProcedureText> procedures, string name, int line)
        {
            var procedure = procedures.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (procedure == null)
            {
                throw new ScriptSyntaxException(line, string.Format(CultureInfo.InvariantCulture, "procedure '{0}' not found.", name));
            }
            return procedure;
        }

        /// <summary>
        /// The statements of the entry procedure with calls inlined and $parameters replaced. With strict set, a
        /// parameter without value is an error; otherwise it stays as it is.
        /// </summary>
        public static IList<SourceLine> Flatten(IList<ProcedureText> procedures, string entryPoint, IDictionary<string, string> values, bool strict)
        {
            var result = new List<SourceLine>();
            Flatten(procedures, Find(procedures, entryPoint, 0), values, strict, 0, result);
            return result;
        }

        private static void Flatten(IList<ProcedureText> procedures, ProcedureText procedure, IDictionary<string, string> values, bool strict, int depth, IList<SourceLine> result)
        {
            if (depth > MaxCallDepth)
            {
                // The depth check comes before any line is read, so the procedure that goes too
                // deep is named in the message.
                throw new ScriptSyntaxException(0, string.Format(CultureInfo.InvariantCulture, "calls nested deeper than {0} (recursive call of '{1}'?).", MaxCallDepth, procedure.Name));
            }

            foreach (var line in procedure.Body)
            {
                // Substitution comes before tokenizing, so a value can even supply the callee's
                // name. A value with blanks stays one token only if it was quoted, as FormatValue
                // does.
                string text = Substitute(line, values, strict);
                var tokens = Tokenize(text, line.Number);
                if (string.Equals(tokens[0], "call", StringComparison.OrdinalIgnoreCase))
                {
                    if (tokens.Count < 2)
                    {
                        throw new ScriptSyntaxException(line.Number, "'call' needs a procedure name.");
                    }
                    var callee = Find(procedures, tokens[1], line.Number);
                    // The call's arguments become the callee's only values: the caller's values
                    // are not passed on. So "call Sub Volume=$V" with V=3 gives Sub the values
                    // {Volume=3}, and Sub cannot see $V.
                    var arguments = KeyValues(tokens.Skip(2), line.Number);
                    Flatten(procedures, callee, arguments, strict, depth + 1, result);
                }
                else
                {
                    // A non-call line is kept with its substituted text and its original number.
                    // Without strict, an unresolved $name stays in the text.
                    result.Add(new SourceLine(line.Number, text));
                }
            }
        }

        /// <summary>
        /// Builds the blocks and directives of flattened statements.
        /// </summary>
        public static ParsedScript BuildBlocks(IEnumerable<SourceLine> statements)
        {
            var parsed = new ParsedScript();
            ScriptBlock current = null;
            foreach (var line in statements)
            {
                // Tokenizing again drops the quotes that FormatValue added.
                var tokens = Tokenize(line.Text, line.Number);
                string keyword = tokens[0];
                if (string.Equals(keyword, "@overlappable", StringComparison.OrdinalIgnoreCase))
                {
                    // @overlappable anywhere in the flat statements marks the whole script.
                    parsed.IsOverlappable = true;
                }
                else if (string.Equals(keyword, "@declare", StringComparison.OrdinalIgnoreCase))
                {
                    // Declarations keep their order. Repeated names across @declare lines are all
                    // kept.
                    foreach (var pair in KeyValues(tokens.Skip(1), line.Number))
                    {
                        parsed.Declarations.Add(pair);
                    }
                }
                else if (string.Equals(keyword, "block", StringComparison.OrdinalIgnoreCase))
                {
                    ActionBlockType type;
                    ResourceType resourceType;
                    if (tokens.Count != 3 || !Enum.TryParse(tokens[1], true, out type) || !Enum.TryParse(tokens[2], true, out resourceType))
                    {
                        throw new ScriptSyntaxException(line.Number, "expected 'block <ActionBlockType> <ResourceType>'.");
                    }
                    // A block's index is its position in Blocks. Activities that follow join this
                    // block until the next block or wait line.
                    current = new ScriptBlock(parsed.Blocks.Count, type, resourceType, 0);
                    parsed.Blocks.Add(current);
                }
                else if (string.Equals(keyword, "wait", StringComparison.OrdinalIgnoreCase))
                {
                    double seconds;
                    if (tokens.Count != 2 || !double.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds < 0)
                    {
                        throw new ScriptSyntaxException(line.Number, "expected 'wait <seconds>'.");
                    }
                    // Seconds are rounded up, so "wait 1.2" gives 2. A wait is always its own Main
                    // block, and clearing current makes the next activity open a new default
                    // block.
                    parsed.Blocks.Add(new ScriptBlock(parsed.Blocks.Count, ActionBlockType.Wait, ResourceType.Main, (int)Math.Ceiling(seconds)));
                    current = null;
                }
                else if (keyword.StartsWith("@", StringComparison.Ordinal) || string.Equals(keyword, "call", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ScriptSyntaxException(line.Number, string.Format(CultureInfo.InvariantCulture, "unexpected '{0}'.", keyword));
                }
                else
                {
                    if (!NameRegex.IsMatch(keyword))
                    {
                        throw new ScriptSyntaxException(line.Number, string.Format(CultureInfo.InvariantCulture, "invalid activity name '{0}'.", keyword));
                    }
                    // An activity with no open block opens a SampleHandling block on the Robot
                    // resource.
                    if (current == null)
                    {
                        current = new ScriptBlock(parsed.Blocks.Count, ActionBlockType.SampleHandling, ResourceType.Robot, 0);
                        parsed.Blocks.Add(current);
                    }
                    current.Activities.Add(new ScriptActivity(keyword, KeyValues(tokens.Skip(1), line.Number), line.Number));
                }
            }
            return parsed;
        }

        /// <summary>
        /// A value as script text: invariant culture, quoted when it holds blanks.
        /// </summary>
        public static string FormatValue(object value)
        {
            string text;
            // Numbers and other IFormattable values use the invariant culture, so 2.5 is written
            // "2.5" under any locale.
            var formattable = value as IFormattable;
            if (value == null)
            {
                text = string.Empty;
            }
            else if (formattable != null)
            {
                text = formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            else
            {
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            // Quoting keeps an empty value, a value with blanks or a value with '#' as one token,
            // and stops StripComment from cutting it. Inner double quotes are removed because the
            // language has no escape, so a b becomes "a b" and an empty value becomes "".
            if (text.Length == 0 || text.Any(c => char.IsWhiteSpace(c) || c == '#'))
            {
                return "\"" + text.Replace("\"", string.Empty) + "\"";
            }
            return text;
        }

        /// <summary>
        /// Writes a flat runnable script: a header comment and the entry procedure.
        /// </summary>
        public static string WriteRunnable(string sampleId, string entryPoint, ScriptReturnValueType returnValueType, IEnumerable<SourceLine> statements)
        {
            var builder = new StringBuilder();
            // The header line starts with '#', so reading the text again strips it as a comment.
            // The entry procedure has no parameters because every $name was already replaced.
            builder.AppendFormat(CultureInfo.InvariantCulture, "# Runnable script of sample {0}; returns {1}", sampleId, returnValueType).Append('\n');
            builder.AppendFormat(CultureInfo.InvariantCulture, "procedure {0}()", entryPoint).Append('\n');
            foreach (var statement in statements)
            {
                builder.Append("    ").Append(statement.Text).Append('\n');
            }
            builder.Append("end").Append('\n');
            return builder.ToString();
        }

        private static string Substitute(SourceLine line, IDictionary<string, string> values, bool strict)
        {
            // A null value set counts as empty. Each $name is looked up with the dictionary's own
            // comparer.
            return VariableRegex.Replace(line.Text, match =>
            {
                string value;
                if (values != null && values.TryGetValue(match.Groups[1].Value, out value))
                {
                    return value;
                }
                if (strict)
                {
                    throw new ScriptSyntaxException(line.Number, string.Format(CultureInfo.InvariantCulture, "parameter '{0}' has no value.", match.Value));
                }
                return match.Value;
            });
        }

        private static IDictionary<string, string> KeyValues(IEnumerable<string> tokens, int line)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in tokens)
            {
                // Splitting at the first '=' lets the value hold '=': "A=b=c" gives A with "b=c".
                // A token without '=', or one starting with '=', is rejected. "A=" gives an empty
                // value.
                int index = token.IndexOf('=');
                if (index <= 0)
                {
                    throw new ScriptSyntaxException(line, string.Format(CultureInfo.InvariantCulture, "expected Key=Value, found '{0}'.", token));
                }
                // For a repeated key, ignoring case, the last one wins.
                result[token.Substring(0, index)] = token.Substring(index + 1);
            }
            return result;
        }

        private static IList<string> Tokenize(string text, int line)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            // Quote characters only toggle the quoted state and are dropped, so Label="a b"
            // becomes the single token Label=a b. The any flag lets "" produce an empty token.
            bool quoted = false;
            bool any = false;
            foreach (char c in text)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                        any = false;
                    }
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }
            if (quoted)
            {
                throw new ScriptSyntaxException(line, "unclosed quote.");
            }
            if (any)
            {
                tokens.Add(current.ToString());
            }
            // This happens when substitution leaves only blanks, for example a line "$X" where the
            // call gave "X=".
            if (tokens.Count == 0)
            {
                throw new ScriptSyntaxException(line, "empty statement.");
            }
            return tokens;
        }

        private static string FirstWord(string line)
        {
            int index = 0;
            // The first word ends at the first whitespace. For a trimmed non-empty line it is
            // never empty.
            while (index < line.Length && !char.IsWhiteSpace(line[index]))
            {
                index++;
            }
            return line.Substring(0, index);
        }

        private static string StripComment(string line)
        {
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (line[i] == '#' && !quoted && (i == 0 || char.IsWhiteSpace(line[i - 1])))
                {
                    return line.Substring(0, i);
                }
            }
            return line;
        }
    }
}
