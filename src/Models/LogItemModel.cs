/*
 * Represents one trace entry. Its kind is fixed by the constructor used: plain text, RPC call,
 * exception, or a composite list of lines. A fifth constructor rebuilds an entry from a saved XML
 * node. MessageText renders the body afresh on every read, according to the kind. In plain text,
 * control characters are replaced with bracketed names. RPC parameters and response are laid out
 * in sections, and an exception becomes a nested report. LogMessage and XmlLogMessage wrap that
 * body in a header and an underscore footer, and only LogMessage starts with a "Logged at" time
 * line. Composite entries grow through AddToComposite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ClinSchd.Infrastructure.TraceLog.Models
{
    public class LogItemModel
    {
        public DateTime TimeStamp { get; private set; }
        public int ItemNo { get; private set; }
        public string ClassText { get; private set; }
        public string TypeText { get; private set; }

        private enum LogItemTypes
        {
            Misc,
            RPC,
            EXCEPTION,
            COMPOSITE
        }

        /// <summary>
        /// Set only in constructors. The XML constructor sets it only when the node has no
        /// children. Otherwise it keeps the default Misc value, so loaded entries render as plain
        /// text.
        /// </summary>
        private readonly LogItemTypes LogItemType;
        private readonly object Parameters;
        private readonly object Response;
        private readonly List<TimeSpan?> ExecutionTimesList = null;
        private readonly Exception _exception;
        /// <summary>
        /// Non-null only for composite entries. The caller's list itself is stored, so
        /// AddToComposite and the caller share the same list.
        /// </summary>
        private readonly List<string> _compositeLog = null;

        private string _messageText = "";
        public string MessageText
        {
            get
            {
                // Computed on each read and never cached. RPC and exception entries ignore
                // _messageText entirely.
                switch (LogItemType)
                {
                    case LogItemTypes.Misc:
                        return ReplaceBadStuff(_messageText);
                    case LogItemTypes.RPC:
                        return ParseRPC();
                    case LogItemTypes.EXCEPTION:
                        return ParseException();
                    case LogItemTypes.COMPOSITE:
                        // Lines are joined without control-character replacement. For example, "a"
                        // and "b" give "a\nb".
                        return string.Join("\n", _compositeLog.ToArray());
                    default:
                        return "ERROR: Unknown Log Item Type " + LogItemType;
                }
            }
            // Only stores raw text. Replacement of control characters happens in the getter.
            private set
            {
                _messageText = value;
            }
        }
        /// <summary>
        /// Both formatted properties rebuild their text on every read.
        /// </summary>
        public string LogMessage { get { return FormatLogMessage(); } }
        public string XmlLogMessage { get { return FormatXmlLogMessage(); } }

        //Miscellaneous LogText Item
        public LogItemModel(int itemNo, string classText, string typeText, string messageText)
        {
            // Local time at construction.
            TimeStamp = DateTime.Now;
            LogItemType = LogItemTypes.Misc;

            ItemNo = itemNo;
            ClassText = classText;
            TypeText = typeText;
            MessageText = messageText;
            Parameters = null;
            Response = null;
            _exception = null;
        }

        //RPC Item
        public LogItemModel(int itemNo, string rpcName, object parameters, object response, List<TimeSpan?> executeTimesList = null)
        {
            TimeStamp = DateTime.Now;
            LogItemType = LogItemTypes.RPC;

            ItemNo = itemNo;
            ClassText = "RPC";
            TypeText = rpcName;
            // Left null because the getter builds RPC text from Parameters and Response instead.
            MessageText = null;
            Parameters = parameters;
            Response = response;
            ExecutionTimesList = executeTimesList;
            _exception = null;
        }

        //Exception Item
        public LogItemModel(int itemNo, string className, string methodName, Exception ex)
        {
            TimeStamp = DateTime.Now;
            LogItemType = LogItemTypes.EXCEPTION;

            ItemNo = itemNo;
            ClassText = "ERROR";
            // For example, className "Svc" and methodName "Load" give "Svc.Load".
            TypeText = $"{className}.{methodName}";
            MessageText = null;
            Parameters = null;
            Response = null;
            _exception = ex;
        }

        //Composite LogText Item
        public LogItemModel(int itemNo, string classText, string typeText, List<string> compositeLog)
        {
            TimeStamp = DateTime.Now;
            LogItemType = LogItemTypes.COMPOSITE;

            ItemNo = itemNo;
            ClassText = classText;
            TypeText = typeText;
            _compositeLog = compositeLog;
            Parameters = null;
            Response = null;
            _exception = null;
        }

        //Initial LogText
        public LogItemModel(XmlNode itemNode)
        {
            // A missing TraceSeq attribute, or one that is not an integer, makes the constructor
            // throw.
            ItemNo = int.Parse(itemNode.Attributes["TraceSeq"].Value);

            XmlNode node = itemNode.FirstChild;

            // A node with no children becomes an exception entry carrying a synthetic exception,
            // with TypeText "LogItemModel.constructor".
            if (node == null)
            {
                TimeStamp = DateTime.Now;
                LogItemType = LogItemTypes.EXCEPTION;
                ClassText = "ERROR";
                TypeText = GetType().Name + ".constructor";
                MessageText = null;
                Parameters = null;
                Response = null;
                _exception = new Exception("Corrupt Log Entry, no inner details are present.");
            }
            else
            {
                while (node != null)
                {
                    // Every child needs an Index attribute. Indexes 0 to 3 fill class, type, time
                    // and message, and any other index is ignored. A later child with the same
                    // index overwrites an earlier one. Without an index-2 child, TimeStamp stays
                    // DateTime.MinValue.
                    switch (node.Attributes["Index"].Value)
                    {
                        case "0":
                            ClassText = node.InnerText;
                            break;
                        case "1":
                            TypeText = node.InnerText;
                            break;
                        case "2":
                            // Parsed with the current culture's date rules.
                            TimeStamp = Convert.ToDateTime(node.InnerText);
                            break;
                        case "3":
                            MessageText = node.InnerText;
                            break;
                    }

                    node = node.NextSibling;
                }
            }
        }


        #region Text Formatters

        private string FormatLogMessage()
        {
            // Output order is the time line and a blank line, then the kind-specific header line,
            // the message lines, and finally an 80-underscore footer.
            List<string> builder = new List<string>();

            //Header Block
            FormatHeader(builder, true);

            //Message/Response Details Section
            FormatMessage(builder);

            //Footer Block
            FormatFooter(builder);

            return string.Join("\n", builder.ToArray());
        }

        private void FormatFooter(List<string> builder)
        {
            // FormatSubHeader("") pads with (80 - 0) / 2 = 40 underscores on each side, giving 80
            // underscores.
            builder.Add(FormatSubHeader(""));
        }

        private void FormatHeader(List<string> builder, bool includeLogTime = true)
        {
            if (includeLogTime)
            {
                // This should be in a different format than the underlying log item created, as there is the possibility of multiple things being composted
                builder.Add("Logged at " + TimeStamp.ToString("dd-MMM-yyyy HH:mm:ss.fff"));
                builder.Add("");
            }

            switch (LogItemType)
            {
                case LogItemTypes.Misc:
                    break;
                case LogItemTypes.RPC:
                    builder.Add("RPC: " + TypeText);
                    // Times are numbered from 1. For example, a list of 1.5 seconds and null gives
                    // "1: 00:00:01.5000000" and "2: Unrecorded".
                    if (ExecutionTimesList != null)
                        if (ExecutionTimesList.Count > 0)
                        {
                            builder.Add("    Execution Time(s): ");
                            for (int i = 0; i < ExecutionTimesList.Count; i++)
                                builder.Add($"        {i + 1}: {(ExecutionTimesList[i].HasValue ? ExecutionTimesList[i].Value.ToString() : "Unrecorded")}");
                        }
                    break;
                case LogItemTypes.EXCEPTION:
                    builder.Add(string.Format("ERROR Logged in the {0} method.", TypeText));
                    break;
                default:
                    break;
            }
        }

        private void FormatMessage(List<string> builder)
        {
            //Break Message text on new lines and parse.
            List<string> lines = MessageText.Split('\n').ToList();

            if (lines.Count > 0)
                builder.Add("");
            foreach (var line in lines)
            {
                // Lines opening with five underscores are the section bars produced by the
                // parsers, and each gets a blank line before it.
                if (line.StartsWith(new string('_', 5)))
                    builder.Add("");

                builder.Add(line);
            }
        }

        private string FormatSubHeader(string text)
        {
            // Integer division can drop one character. "Parameters" has 10 characters, giving 35
            // underscores per side and 80 in total. "Results" has 7, giving 36 per side and 79 in
            // total. Text longer than 80 characters makes the count negative, which the string
            // constructor rejects.
            string buffer = new string('_', (80 - text.Length) / 2);
            return buffer + text + buffer;
        }

        private string FormatXmlLogMessage()
        {
            List<string> builder = new List<string>();

            //Header Block
            FormatHeader(builder, false);

            //Message/Response Details Section
            FormatMessage(builder);

            //Footer Block
            FormatFooter(builder);

            return string.Join("\n", builder.ToArray());
        }
        #endregion

        #region Object Parsers

        private string ParseException()
        {
            List<string> writer = new List<string>();
            // Reset before each render so every report starts at the outer level.
            tabCount = 0;

            ParseException(writer, _exception);

            return string.Join("\n", writer.ToArray());
        }

        /// <summary>
        /// Depth of the exception currently being rendered. It is shared by the recursive calls and
        /// sets how many tabs indent each line.
        /// </summary>
        private int tabCount = 0;
        private void ParseException(List<string> results, Exception ex)
        {
            results.Add(FormatSubHeader("Exception Report"));

            string header = tabCount == 0 ? string.Empty : new string('\t', tabCount);

            results.Add(header + "           Name: " + ex.GetType().Name);
            results.Add(header + "        Message: " + ex.Message);
            results.Add(header + "         Source: " + ex.Source);
            results.Add(header + "    Target Site: " + ex.TargetSite);

            if (ex.Data.Count > 0)
            {
                results.Add(header + "           Data: ");
                foreach (DictionaryEntry entry in ex.Data)
                    results.Add(header + "\t" + entry.Key + " : " + entry.Value);
            }

            //Get the Inner exceptions.
            if (ex.InnerException != null)
            {
                results.Add(header + "Inner Exception: ");
                // Raised before recursing into the inner exception. The finally block restores it
                // even if that render throws, so the stack-trace check below sees the right depth.
                tabCount++;
                try
                {
                    ParseException(results, ex.InnerException);
                }
                finally
                {
                    tabCount--;
                }
            }

            //Now, get the StackTrace...
            if (tabCount == 0)
            {
                if (!String.IsNullOrEmpty(ex.StackTrace))
                {
                    results.Add(header + "    Stack Trace: ");
                    string[] split = new string[] { "at " };
                    string[] split2 = new string[] { " in " };
                    string[] traceLines = ex.StackTrace.Split(split, StringSplitOptions.None);
                    foreach (var line in traceLines)
                    {
                        if (!string.IsNullOrEmpty(line.Trim()))
                        {
                            if (line.Contains(split2[0]))
                            {
                                string[] pieces = line.Split(split2, StringSplitOptions.None);
                                results.Add(header + "    \t\tat " + pieces[0]);
                                results.Add(header + "    \t\t\tin " + pieces[1]);
                            }
                            else
                            {
                                results.Add(header + "    \t\tat " + line);
                            }
                        }
                    }
                }
            }
        }

        private string ParseRPC()
        {
            List<string> writer = new List<string>();

            // The Parameters section always comes before the Results section.
            ParseRPCParameters(writer);
            ParseRPCResponse(writer);

            return string.Join("\n", writer.ToArray());
        }

        private void ParseRPCParameters(List<string> builder)
        {
            builder.Add(FormatSubHeader("Parameters"));

            // Accepted forms are null, a string, or a Dictionary<int, object>. Any other type is
            // reported by its type name rather than rendered.
            if (Parameters == null)
            {
                builder.Add("<none>");
            }
            else if (Parameters is string)
            {
                string parseItem = (string)Parameters;

                builder.Add(String.IsNullOrEmpty(parseItem) ? "<none>" : parseItem);
            }
            else if (Parameters is Dictionary<int, object>)
            {
                Dictionary<int, object> parameters = (Dictionary<int, object>)Parameters;

                if (parameters.Count == 0)
                {
                    builder.Add("<none>");
                }
                else
                {
                    foreach (KeyValuePair<int, object> entry in parameters)
                    {
                        string key = entry.Key.ToString();
                        object value = entry.Value;

                        // An array value becomes a "#key:" line followed by one
                        // three-space-indented line per element.
                        if (value is string[])
                        {
                            builder.Add($"#{key}:");
                            string[] stringArr = (string[])value;
                            foreach (var arrItem in stringArr)
                                builder.Add("   " + arrItem);
                        }
                        else if (value is Dictionary<string, string>)
                        {
                            builder.Add($"#{key}:");
                            Dictionary<string, string> stringDict = (Dictionary<string, string>)value;
                            foreach (var dictEntry in stringDict)
                                builder.Add($"   {dictEntry.Key}: {dictEntry.Value}");
                        }
                        // A null value is shown like a string with no text.
                        else if (value is string || value == null)
                        {
                            // For example, key 2 with value "abc" gives "#2:  abc".
                            builder.Add($"#{(String.IsNullOrEmpty(key) ? "??" : key)}:  {value}");
                        }
                        else
                        {
                            builder.Add($"#{key}: Unsupported RPC parameter type: {value.GetType().Name}");
                        }
                    }
                }
            }
            else
            {
                builder.Add($"Unsupported RPC parameter list type: {Parameters.GetType().Name}");
            }
        }

        private void ParseRPCResponse(List<string> builder)
        {
            builder.Add(FormatSubHeader("Results"));

            // Any failure here becomes an error line in the output instead of propagating. A null
            // Response reaches GetType below and ends up in this catch.
            try
            {
                if (Response is string)
                {
                    string str = (string)Response;

                    if (String.IsNullOrEmpty(str))
                        builder.Add("The RPC returned an empty string.");
                    else
                    {
                        // A trailing '\x001f' marks a multi-row response. It is removed, and the
                        // rest is split on '\x001e'. For example, "a\x1eb\x1f" gives the rows "a"
                        // and "b".
                        if (str[str.Length - 1] == '\x001f')
                        {
                            str = str.Substring(0, str.Length - 1);
                            string[] rows = str.Split(new char[] { '\x001e' });

                            foreach (var line in rows)
                                builder.Add(ReplaceBadStuff(line));
                        }
                        else
                            builder.Add(ReplaceBadStuff(str));
                    }
                }
                else if (Response is string[])
                {
                    string[] arr = (string[])Response;
                    builder.Add("Array [" + arr.Length + "]");
                    if (arr.Length == 0)
                        builder.Add("The RPC returned an empty array.");
                    else
                    {
                        int index = 0;
                        foreach (var element in arr)
                            builder.Add($"  #{index++}: {ReplaceBadStuff(element)}");
                    }
                }
                else
                {
                    builder.Add($"Unsupported response type: {Response.GetType().Name}");
                }
            }
            catch (Exception ex)
            {
                builder.Add("LogText Error RPC Processing Results: " + ex.Message);
            }
        }

        //Look for ASCII Control Characters and replace them with something more readable. . .
        private Dictionary<int, string> ControlCodeMap = new Dictionary<int, string>()
            {
                { 0, "[NUL]" },
                { 1, "[SOH]" },
                { 2, "[STX]" },
                { 3, "[ETX]" },
                { 4, "[EOT]" },
                { 5, "[ENQ]" },
                { 6, "[ACK]" },
                { 7, "[BEL]" },
                { 8, "[BS]" },
                { 9, "[HT]" },
                { 11, "[VT]" },
                { 14, "[SO]" },
                { 15, "[SI]" },
                { 16, "[DLE]" },
                { 17, "[DC1]" },
                { 18, "[DC2]" },
                { 19, "[DC3]" },
                { 20, "[DC4]" },
                { 21, "[NAK]" },
                { 22, "[SYN]" },
                { 23, "[ETB]" },
                { 24, "[CAN]" },
                { 25, "[EM]" },
                { 26, "[SUB]" },
                { 27, "[ESC]" },
                { 28, "[FS]" },
                { 29, "[GS]" },
                { 30, "[RS]" },
                { 31, "[1F]" },
            };

        /// <summary>
        /// A null source gives no text, so an entry logged with a null message still renders.
        /// </summary>
        private string ReplaceBadStuff(string source)
        {
            if (source == null)
                return string.Empty;
            // Each mapped code is replaced by its bracketed name, so "a\tb" becomes "a[HT]b".
            // Codes 10, 12 and 13 are not in the map, which leaves line breaks in place for
            // FormatMessage to split on.
            foreach (var entry in ControlCodeMap)
                source = source.Replace(((char)entry.Key).ToString(), entry.Value);

            return source;
        }
        #endregion

        public void AddToComposite(string logText)
        {
            // Only entries built with the composite constructor accept lines. Any other kind
            // throws.
            if (this.LogItemType != LogItemTypes.COMPOSITE)
                throw new Exception("Cannot write to the Composite Log, Log Item is NOT the Composite Log Type.");

            _compositeLog.Add(logText);
        }
    }
}
