/*
 * Provides two ILogFilter implementations. LogFilterNothing accepts every input and always asks
 * for a zip on non-fatal errors. LogFilter matches input against a regular expression read from
 * persistence. Its CreateZipWhenNonFatal setting is read from the persist client on each access.
 */
namespace Ixvera.Ctlrsvc.Log
{
    using System.Text.RegularExpressions;
    using Ixvera.Proglibs.Dus;

    internal class LogFilterNothing : ILogFilter
    {
        public bool CreateZipWhenNonFatal => true;

        public ILogFilter InitializeFilter() { return this; }
        public bool Match(string input) { return true; }
    }

    internal sealed class LogFilter : ILogFilter
    {
        public bool CreateZipWhenNonFatal => mPersistClient.CreateZipWhenNonFatalError();

        internal LogFilter(PersistClient persistClient)
        {
            Dus.Assert(persistClient != null, "Persist client is not initialized");
            mPersistClient = persistClient;
        }

        /// <summary>
        /// The pattern is read once. An invalid pattern makes the Regex constructor throw.
        /// InitializeFilter must run before Match, because mInclusiveFilter stays null until then.
        /// </summary>
        public ILogFilter InitializeFilter()
        {
            string inclusiveFilter = mPersistClient.RetrieveLogInclusiveFilter();
            Dus.Trace2(string.Format("Initializing log inclusive filter:{0}", inclusiveFilter));
            mInclusiveFilter = new Regex(inclusiveFilter, RegexOptions.Compiled);
            return this;
        }

        public bool Match(string input)
        {
            // The match is not anchored, so a pattern found anywhere in the input counts as a
            // match.
            bool success = mInclusiveFilter.Match(input).Success;
            Dus.Trace2(
                string.Format(
                    "Log filter on input:{0} resulted in:{1} ", input, success));
            return success;
        }

        private readonly PersistClient mPersistClient;
        public static ILogFilter LogFilterNothing = new LogFilterNothing();
        private Regex mInclusiveFilter;
    }
}
