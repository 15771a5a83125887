/*
 * Reads log-service settings from the Persist configuration service through one session. The
 * connection and session live in static fields, so every instance shares them. OnInfraRegister
 * must run before any getter, and OnDisconnect clears both fields. Path-based getters pass a
 * slash-separated name path and check a found flag, reporting a missing value through Dus.Fatal.
 * Other getters walk child resources by the numeric ids declared below and have no found check.
 * Numeric settings are stored as strings and converted with int.Parse.
 */
using Dus = Ixvera.Proglibs.Dus;
using Ixvera.Proglibs;
using Persisti=Ixvera.IFace.Persisti;

namespace Ixvera.Ctlrsvc.Log
{
    /// <summary>Class PersistClient handles the communication between Log and Persist.</summary>
    internal class PersistClient
    {
        /// <summary>
        /// Static, so a session registered by one instance is used by all instances until
        /// OnDisconnect nulls it.
        /// </summary>
        private static Persisti.IPersist                    _mPersistInterface;         // interface to persist 
        private static Persisti.IServerSession              _mPersistServerSession;     // this session        
        /// <summary>
        /// Added to the configured log-to-disk timeout only when engine logging is set to "1"; for
        /// example, a stored timeout of "60" becomes 90.
        /// </summary>
        const int ADDITIONAL_TIMEOUT_DUE_TO_ENGINE_LOGGING = 30; //added to the log to disk timeout when engine logging is enabled

        /// <summary>
        /// Numeric resource and attribute ids used by the chained GetChildResource lookups, while
        /// the path-based getters name the same settings by string.
        /// </summary>
        private const int RES_CTLRSVC_SETTINGS = 169;
        private const int RES_LOG_SETTINGS = 269;
        private const int ATTR_RR_CONFIG_SLAMI = 1150;
        private const int ATTR_LOG_INCLUSIVE_FILTER = 1382;
        private const int ATTR_LOG_CREATE_ZIP_NON_FATAL = 1383;
        private const int ATTR_LOG_PASSWORD_ON_FUNC_LOGS = 1396;
        private const int ATTR_LOG_PARALLEL_ZIP = 1398;

        internal void        OnInfraRegister()
        {
            Dus.Dus.Trace2();

            // The connector must be obtained first, because the session comes from registering on
            // it under the client name "Log".
            _mPersistInterface = Persisti.PersistConnector.Connect();
            _mPersistServerSession = _mPersistInterface.RegisterClient("Log");        
        }

        /// <summary>OnDisconnect. Called when client is terminated.</summary>
        internal void        OnDisconnect()
        {
            Dus.Dus.Trace2();

            // The session is unregistered while its reference is still held; the fields are
            // cleared afterwards, so later getter calls find null fields.
            _mPersistServerSession.UnregisterClient();
            _mPersistServerSession = null;
            _mPersistInterface = null;
        }

        /// <summary>
        /// Get the IP address for the log server over the network
        ///  ex: "203.0.113.45"
        /// </summary>
        internal string            GetSocketLogServerIpAddress()
        {
            bool found;
            // The found flag, not the returned string, decides whether the setting exists.
            string res = _mPersistServerSession.GetStringAttributeByPath("RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/ATTR_IP_ADDRESS", out found);
            if (!found)
            {
                Dus.Dus.Fatal("Configuration error: could not retrieve RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/ATTR_IP_ADDRESS");
            }

            Dus.Dus.Trace2("Socket logserver ip address is: " + res);
            return res;
        }

        /// <summary>
        /// Get the port that the Logi Log server is listening on.
        ///  ex: "7000"
        /// </summary>
        internal int        GetSocketLogServerPort()
        {
            bool found;
            string res = _mPersistServerSession.GetStringAttributeByPath("RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/ATTR_PORT_ID", out found);
            if (!found)
            {
                Dus.Dus.Fatal("Configuration error: could not retrieve RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/ATTR_PORT_ID");
            }

            Dus.Dus.Trace2("Socket logserver port is: " + res);
            // The port is stored as text, so "7000" parses to 7000; a non-numeric value makes
            // int.Parse throw a FormatException.
            return int.Parse(res);
        }

        /// <summary>
        /// Get any additional table options.  We use one of the ATTR_LOG_STRING model's fields to do this:
        ///  ex: "&p,&e,&i,&db,&t,o0,&t 'BASELINE_TABLE'"
        /// </summary>
        internal string   GetSocketLogAdditionalTableOptions()
        {
            bool found;
            // This value is returned unchanged, such as a comma-separated option list like the
            // example above, for the caller to interpret.
            string res = _mPersistServerSession.GetStringAttributeByPath( "RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/ATTR_LOG_STRING", out found);
            if (!found)
            {
                Dus.Dus.Fatal("Configuration error: could not retrieve RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/ATTR_LOG_STRING");
            }

            Dus.Dus.Trace2("Socket logserver additional table options are: " + res);
            return res;
        }

        /// <summary>whether the slami server is enabled in the rr configuration</summary>
        internal  bool HasSlamiServer( )
        {
            bool rfnd;
            bool has_slami = false;
            // Unlike the log settings, a missing RR configuration resource is not reported as
            // fatal: it is only traced, and the method returns false.
            Persisti.IResource RrConfigRes = _mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_RR_CONFIG", out rfnd);
            if (rfnd)
            {
                has_slami = RrConfigRes.GetBooleanAttribute(ATTR_RR_CONFIG_SLAMI);
            }
            else
            {
                Dus.Dus.Trace2("HasSlamiServer: could not retrieve RES_CTLRSVC_SETTINGS/RES_RR_CONFIG");
            }
            RrConfigRes = null;

            Dus.Dus.Trace2("HasSlamiServer: " + has_slami.ToString());
            return has_slami;
        }
        internal int GetMaxNumberOfZiplogFiles()
        {
            bool found;
            // Read as a string and parsed below with int.Parse, with the same parsing rules as the
            // port.
            string maxNumberOfZipLogFiles = _mPersistServerSession.GetStringAttributeByPath("RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/ATTR_MAX_NUMBER_ZIPLOG_FILES", out found);
            if (!found)
            {
                Dus.Dus.Fatal("Configuration error: could not retrieve RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/ATTR_MAX_NUMBER_ZIPLOG_FILES");
            }
            Dus.Dus.Trace2("GetMaxNumberOfZiplogFiles: " + maxNumberOfZipLogFiles);
            return int.Parse(maxNumberOfZipLogFiles);
        }

        /// <summary>get log inclusive filter setting</summary>
        internal string        RetrieveLogInclusiveFilter()
        {
            Dus.Dus.Trace2();
            // The lookup goes root, then ctlrsvc settings (169), then log settings (269), then the
            // inclusive filter attribute (1382), with no found check at any step.
            return _mPersistServerSession.GetRoot().GetChildResource(RES_CTLRSVC_SETTINGS).GetChildResource(RES_LOG_SETTINGS).GetStringAttribute(ATTR_LOG_INCLUSIVE_FILTER);
        }
        /// <summary>get setting for if log zip should be created when a non fatal error occurs</summary>
        internal bool CreateZipWhenNonFatalError()
        {
            Dus.Dus.Trace2();
            // Uses the same resource chain as the inclusive filter but reads boolean attribute
            // 1383.
            return _mPersistServerSession.GetRoot().GetChildResource(RES_CTLRSVC_SETTINGS).GetChildResource(RES_LOG_SETTINGS).GetBooleanAttribute(ATTR_LOG_CREATE_ZIP_NON_FATAL);
        }

        internal bool PasswordOnFunctionalLogging()
        {
            Dus.Dus.Trace2();

            // Uses the same resource chain, reading boolean attribute 1396.
            return _mPersistServerSession.GetRoot()
                .GetChildResource(RES_CTLRSVC_SETTINGS)
                .GetChildResource(RES_LOG_SETTINGS)
                .GetBooleanAttribute(ATTR_LOG_PASSWORD_ON_FUNC_LOGS);
        }

        internal int GetLog2DiskTimeout()
        {
            bool found;
            string log2DiskTimeout = _mPersistServerSession.GetStringAttributeByPath("RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/ATTR_LOG2DISK_TIMEOUT", out found);
            if (!found)
            {
                Dus.Dus.Fatal("Configuration error: could not retrieve RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS/ATTR_LOG2DISK_TIMEOUT");
            }
            // This is the base timeout before any engine-logging allowance is added.
            int retValue = int.Parse(log2DiskTimeout);

            // Only the exact string "1" counts as enabled; "0", "true" or an empty value all give
            // 0. The found flag is reused here, so the check below refers to this lookup only.
            int engineLogging = _mPersistServerSession.GetStringAttributeByPath("RES_DVCPRX_SETTINGS/ATTR_ENGINE_LOGGING_ENABLED", out found) == "1"? 1 : 0;
            if (!found)
            {
                Dus.Dus.Fatal("Configuration error: could not retrieve RES_DVCPRX_SETTINGS/ATTR_ENGINE_LOGGING_ENABLED");
            }
            if(engineLogging == 0)
            {
                 Dus.Dus.Trace2("GetLog2DiskTimeout: " + retValue);
            }
            else
            {
                // With the base timeout parsed as 45, enabled engine logging returns 45 + 30 = 75.
                retValue += ADDITIONAL_TIMEOUT_DUE_TO_ENGINE_LOGGING;
                Dus.Dus.Trace2("GetLog2DiskTimeout: " + retValue + " including additional time for canon engine logging");
            }
            return retValue;
        }

        internal bool GetLogParallelZip()
        {
            bool rfnd;
            // Starts as true and is replaced by the stored attribute whenever the log settings
            // resource is found.
            bool log_parallel_zip = true;
            Persisti.IResource res = _mPersistServerSession.GetResourceByPath("RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS", out rfnd);
            if (rfnd)
            {
                log_parallel_zip = res.GetBooleanAttribute(ATTR_LOG_PARALLEL_ZIP);
                Dus.Dus.Trace2("Zip creation parallel processing "
                    + (log_parallel_zip ? "enabled" : "disabled"));
            }
            else
            {
                // Unlike HasSlamiServer, a missing log settings resource is reported through
                // Dus.Fatal rather than only traced.
                Dus.Dus.Fatal("GetLogParallelZipFromRem: could not retrieve RES_CTLRSVC_SETTINGS/RES_LOG_SETTINGS");
            }
            return log_parallel_zip;
        }
    }
}
