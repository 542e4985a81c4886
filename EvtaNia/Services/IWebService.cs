using System.Threading.Tasks;

namespace EvtaNia.Services
{
    /// <summary>
    /// The file uploads are asynchronous and report success as a bool. ValidateAPI is synchronous,
    /// so a call blocks until the empty POST answers; API validation of a bookmark relies on it.
    /// </summary>
    public interface IWebService
    {
        /// <summary>
        /// Sends (POST) a stream of <see cref="byte"/>s to API.
        /// </summary>
        /// <returns></returns>
        /// <param name="data">Array of <see cref="byte"/>s representing request content.</param>
        /// <param name="fileName">Name of file without extension used for saving request.</param>
        /// <returns>True if POST request was successful otherwise False.</returns>
        Task<bool> PostRequestFileAsync(byte[] data, string fileName);

        /// <summary>
        /// Sends (POST) a stream of <see cref="byte"/>s to API.
        /// </summary>
        /// <returns></returns>
        /// <param name="data">Array of <see cref="byte"/>s representing log content.</param>
        /// <param name="fileName">Name of log file without extension used for saving.</param>
        /// <returns>True if POST request was successful otherwise False.</returns>
        Task<bool> PostLogFileAsync(byte[] data, string fileName);

        /// <summary>
        /// Sends **empty** (POST) request to API.
        /// Used to validate a new bookmark API.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns>True if POST request was successful otherwise False.</returns>
        bool ValidateAPI(string uri);
    }
}
