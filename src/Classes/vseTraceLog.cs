/*
 * Gives the whole process one shared trace log through static members. Each static member forwards
 * to the vseTraceLogClass held by a single lazily built instance. That instance is created the
 * first time Instance is read, and every static member reads it. Its constructor creates the
 * vseTraceLogClass, which reads the command line. As a result, the "/trace" and "/AutoDumpTrace"
 * switches take effect at the first call into this class.
 */
using System;
using System.Collections.Generic;

namespace ClinSchd.Infrastructure.TraceLog.Classes
{
    public sealed class vseTraceLog
    {
        /// <summary>
        /// Holds the shared instance. The explicit static constructor makes the runtime initialise
        /// the instance only when Nested is first used, and only the Instance getter uses it.
        /// </summary>
        private class Nested
        {
            static Nested()
            {
            }

            internal static readonly vseTraceLog instance = new vseTraceLog();
        }


        /// <summary>
        /// Set once in the constructor. All real work happens in this object, and the wrapper adds
        /// nothing but forwarding.
        /// </summary>
        readonly vseTraceLogClass Internal;

        /// <summary>
        /// The constructor is public, so other instances can exist, but the static members always
        /// use Nested.instance, never a separately constructed object.
        /// </summary>
        public vseTraceLog()
        {
            this.Internal = new vseTraceLogClass();
        }

        public static bool AutoDump
        {
            get => vseTraceLog.Instance.Internal.AutoDump;
            set => Instance.Internal.AutoDump = value;
        }

        public static string DumpFileLocation
        {
            get => Instance.Internal.DumpFileLocation;
            set => Instance.Internal.DumpFileLocation = value;
        }

        /// <summary>
        /// Only acts if logging is already enabled when called. Calling LogEnabled afterwards does
        /// not add the menu item. With showModal set to true, choosing the menu item opens the
        /// viewer as a dialog.
        /// </summary>
        public static void AttachToSystemMenu(IntPtr handle, bool showModal = false)
        {
            Instance.Internal.AttachToSystemMenu(handle, showModal);
        }

        public static void ClearLog()
        {
            Instance.Internal.ClearLog();
        }

        /// <summary>
        /// Turn on logging.
        /// </summary>
        public static void LogEnabled()
        {
            // Equivalent to setting Enabled to true. It does not revisit an earlier
            // AttachToSystemMenu call that was skipped while logging was off.
            vseTraceLog.Enabled = true;
        }

        /// <summary>
        /// Turn off logging
        /// </summary>
        public static void LogDisabled()
        {
            vseTraceLog.Enabled = false;
        }

        public static bool Enabled
        {
            get => vseTraceLog.Instance.Internal.Enabled;
            set => vseTraceLog.Instance.Internal.Enabled = value;
        }

        public static vseTraceLog Instance
        {
            get => Nested.instance;
        }

        public static string ReadLog()
        {
            return vseTraceLog.Instance.Internal.ReadLog();
        }

        public static string SessionID
        {
            get => vseTraceLog.Instance.Internal.SessionID;
            set => vseTraceLog.Instance.Internal.SessionID = value;
        }

        public static void DumpLogToFile(string fileName)
        {
            vseTraceLog.Instance.Internal.DumpLogToFile(fileName);
        }

        public static string FormatExceptionMessage(string className, string methodName, Exception exception)
        {
            return vseTraceLog.Instance.Internal.FormatExceptionMessage(className, methodName, exception);
        }

        public static void LogException(string className, string methodName, Exception exception)
        {
            vseTraceLog.Instance.Internal.LogException(className, methodName, exception);
        }

        public static void LogInfo(string classText, string typeText, string messageText)
        {
            vseTraceLog.Instance.Internal.LogInfo(classText, typeText, messageText);
        }

        /// <summary>
        /// Each entry in executeTimesList becomes one numbered line in the item's header, and a
        /// null entry shows as "Unrecorded".
        /// </summary>
        public static void LogRPCInfo(string rpcName, object parameters, object response, List<TimeSpan?> executeTimesList = null)
        {
            vseTraceLog.Instance.Internal.LogRPCInfo(rpcName, parameters, response, executeTimesList);
        }

        public static bool UseSoftwareRendering
        {
            get => vseTraceLog.Instance.Internal.UseSoftwareRendering;
            set => vseTraceLog.Instance.Internal.UseSoftwareRendering = value;
        }

        public static void ViewExternalLog(string sourceXML, string title)
        {
            vseTraceLog.Instance.Internal.ViewExternalLog(sourceXML, title);
        }

        /// <summary>
        /// View the trace events logged.
        /// </summary>
        public static void ViewLog()
        {
            vseTraceLog.Instance.Internal.ViewLog();
        }

        /// <summary>
        /// Returns true without showing anything when logging is disabled. Otherwise it returns the
        /// dialog result, with a null result read as false.
        /// </summary>
        public static bool ViewExternalLogModal(string sourceXML, string title)
        {
            return vseTraceLog.Instance.Internal.ViewExternalLogModal(sourceXML, title);
        }

        public static bool ViewLogModal()
        {
            return vseTraceLog.Instance.Internal.ViewLogModal();
        }

        /// <summary>
        /// Passes the value straight to the view model's LogMax. No range check happens on this
        /// path.
        /// </summary>
        public static void SetMaxLogCount(int maxCount)
        {
            vseTraceLog.Instance.Internal.SetMaxLogCount(maxCount);
        }

        /// <summary>
        /// These members belong to an instance, yet they go through the shared Instance rather than
        /// this object's own Internal. They therefore write to the shared log whichever instance
        /// they are called on.
        /// </summary>
        public int? LogItemOpen(string classText, string typeText, string messageText)
        {
            return vseTraceLog.Instance.Internal.LogItemOpen(classText, typeText, messageText);
        }

        public void LogItemUpdate(int? itemNo, string logText)
        {
            vseTraceLog.Instance.Internal.LogItemUpdate(itemNo, logText);
        }

        public void LogItemClose(int? itemNo, string logText)
        {
            vseTraceLog.Instance.Internal.LogItemClose(itemNo, logText);
        }
    }
}
