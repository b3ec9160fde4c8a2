/*
 * xUnit tests of the text LogItemModel builds for free text, RPC calls, exceptions, composite
 * items and items read back from a saved XML log. Each test uses one constructor overload and
 * checks ClassText, TypeText, MessageText, LogMessage or XmlLogMessage against exact strings, so
 * any change to labels, padding or line breaks in the model must be matched here.
 */
using ClinSchd.Infrastructure.TraceLog.Models;
using System;
using System.Collections.Generic;
using System.Xml;
using Xunit;

namespace ClinSchd.Infrastructure.TraceLog.Tests
{
    public class LogItemModelTests
    {
        /// <summary>
        /// Each message ends with this run twice, 80 underscores in all.
        /// </summary>
        private static readonly string Footer = new string('_', 40);

        /// <summary>
        /// The root element is returned, so the model gets the Item node itself rather than the
        /// document.
        /// </summary>
        private static XmlNode ItemNode(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void MiscEntryShowsControlCharactersByName()
        {
            LogItemModel item = new LogItemModel(4, "Scheduler", "Save", "id\u000142\u001e");

            Assert.Equal("id[SOH]42[RS]", item.MessageText);
            Assert.StartsWith("Logged at ", item.LogMessage);
            // The full message adds a "Logged at" header; the XML form keeps only a newline, the
            // text and the footer.
            Assert.EndsWith("\n\nid[SOH]42[RS]\n" + Footer + Footer, item.LogMessage);
            Assert.Equal("\nid[SOH]42[RS]\n" + Footer + Footer, item.XmlLogMessage);
            // A null message leaves nothing between the two newlines instead of throwing.
            Assert.Equal("\n\n" + Footer + Footer, new LogItemModel(5, "Scheduler", "Save", (string)null).XmlLogMessage);
        }

        [Fact]
        public void RpcEntryListsParametersTimesAndResponseRows()
        {
            var parameters = new Dictionary<int, object>
            {
                { 1, "user" },
                { 2, new[] { "a", "b" } },
                { 3, new Dictionary<string, string> { { "key", "value" } } },
            };
            // Times are numbered from 1, and a null time is printed as Unrecorded.
            var times = new List<TimeSpan?> { TimeSpan.FromMilliseconds(1500), null };
            LogItemModel item = new LogItemModel(1, "GET USER INFO", parameters, "row1\x1erow2\x1f", times);

            Assert.Equal("RPC", item.ClassText);
            // A string value stays on the parameter's line after two spaces, while array items and
            // dictionary pairs go on their own lines, indented three spaces.
            Assert.Equal(string.Join("\n",
                new string('_', 35) + "Parameters" + new string('_', 35),
                "#1:  user", "#2:", "   a", "   b", "#3:", "   key: value",
                new string('_', 36) + "Results" + new string('_', 36),
                "row1", "row2"), item.MessageText);
            Assert.Contains("RPC: GET USER INFO\n    Execution Time(s): \n        1: 00:00:01.5000000\n        2: Unrecorded\n", item.LogMessage);
        }

        [Fact]
        public void RpcEntryReportsWhatItCannotShow()
        {
            // A parameter list that is not a dictionary, and a null response, are both reported
            // inside the text rather than thrown.
            Assert.Equal(string.Join("\n",
                new string('_', 35) + "Parameters" + new string('_', 35),
                "Unsupported RPC parameter list type: List`1",
                new string('_', 36) + "Results" + new string('_', 36),
                "LogText Error RPC Processing Results: Object reference not set to an instance of an object."),
                new LogItemModel(1, "X", new List<string> { "a" }, null).MessageText);
            // An Int32 value is named as unsupported, while a null value prints as empty after its
            // key.
            Assert.Contains("#7: Unsupported RPC parameter type: Int32\n#8:  \n",
                new LogItemModel(1, "X", new Dictionary<int, object> { { 7, 3 }, { 8, null } }, new string[0]).MessageText);
            // An empty response array gets an "Array [0]" line followed by a note.
            Assert.EndsWith("Array [0]\nThe RPC returned an empty array.",
                new LogItemModel(1, "X", "", new string[0]).MessageText);
        }

        [Fact]
        public void ExceptionEntryNestsInnerExceptionAndSplitsStackTrace()
        {
            Exception caught = null;
            try
            {
                throw new InvalidOperationException("outer", new ArgumentException("inner"));
            }
            catch (Exception ex)
            {
                caught = ex;
            }

            // TypeText joins the class and method names with a dot, giving "Scheduler.Book".
            LogItemModel item = new LogItemModel(2, "Scheduler", "Book", caught);

            Assert.Equal("ERROR", item.ClassText);
            Assert.Equal("Scheduler.Book", item.TypeText);
            Assert.Contains("ERROR Logged in the Scheduler.Book method.", item.LogMessage);
            Assert.Contains("\n        Message: outer\n", item.MessageText);
            // The inner exception gets its own report, nested under an "Inner Exception" label.
            Assert.Contains("\nInner Exception: \n" + new string('_', 32) + "Exception Report" + new string('_', 32)
                + "\n\t           Name: ArgumentException\n\t        Message: inner\n", item.MessageText);
            // Stack trace lines are indented with a tab, and the first frame is this test method.
            Assert.Contains("\n    Stack Trace: \n    \t\tat " + typeof(LogItemModelTests).FullName
                + ".ExceptionEntryNestsInnerExceptionAndSplitsStackTrace()", item.MessageText);
        }

        [Fact]
        public void CompositeEntryJoinsItsPartsAndOnlyItAcceptsMore()
        {
            // A list of strings makes a composite item, and every later part is joined to it with
            // a newline.
            LogItemModel item = new LogItemModel(3, "Loader", "Load", new List<string> { "opened" });
            item.AddToComposite("step");
            item.AddToComposite("closed");

            Assert.Equal("opened\nstep\nclosed", item.MessageText);
            // Only composite items accept more parts; any other kind throws a plain Exception.
            Exception ex = Assert.Throws<Exception>(() => new LogItemModel(1, "C", "T", "text").AddToComposite("more"));
            Assert.Equal("Cannot write to the Composite Log, Log Item is NOT the Composite Log Type.", ex.Message);
        }

        [Fact]
        public void SavedItemIsReadBackBySubItemIndex()
        {
            // SubItems are read by their Index attribute, not their order: 0 is the class, 1 the
            // type, 2 the timestamp and 3 the message. Index 9 is ignored, and the tab is shown as
            // [HT].
            LogItemModel item = new LogItemModel(ItemNode(
                "<Item TraceSeq=\"17\"><SubItem Index=\"3\"><![CDATA[line\t]]></SubItem>"
                + "<SubItem Index=\"1\"><![CDATA[Save]]></SubItem><SubItem Index=\"9\">skipped</SubItem>"
                + "<SubItem Index=\"2\"><![CDATA[2026-12-13 10:11:12.345]]></SubItem>"
                + "<SubItem Index=\"0\"><![CDATA[Scheduler]]></SubItem></Item>"));

            Assert.Equal(17, item.ItemNo);
            Assert.Equal("Scheduler", item.ClassText);
            Assert.Equal("Save", item.TypeText);
            Assert.Equal(new DateTime(2026, 12, 13, 10, 11, 12, 345), item.TimeStamp);
            Assert.Equal("line[HT]", item.MessageText);
        }

        [Fact]
        public void SavedItemWithNoChildrenBecomesAnErrorEntry()
        {
            // An Item with no SubItems keeps its TraceSeq but becomes an error entry.
            LogItemModel item = new LogItemModel(ItemNode("<Item TraceSeq=\"5\"/>"));

            Assert.Equal(5, item.ItemNo);
            Assert.Equal("ERROR", item.ClassText);
            Assert.Equal("LogItemModel.constructor", item.TypeText);
            Assert.Contains("        Message: Corrupt Log Entry, no inner details are present.", item.MessageText);
        }
    }
}
