namespace Ixvera.Ctlrsvc.Log
{
    /// <summary>
    /// Interface for filter for log enternal interface
    /// filter can include and exclude on QString data
    /// </summary>
	public interface ILogFilter
	{
        /// <summary>
        /// Initialize the filter with data from persist
        /// </summary>
		ILogFilter InitializeFilter();

        /// <summary>
        /// Match a string against the filter
        /// </summary>
        bool Match(string input);

        /// <summary>
        /// Check if this instance of the filter has a item in the filter list that calls
        /// for creation of zip when non fatal problem occurs.
        /// </summary>
        bool CreateZipWhenNonFatal { get;  }
    }

}
