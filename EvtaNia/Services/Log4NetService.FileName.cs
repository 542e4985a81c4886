using log4net.Appender;
using System.Linq;

namespace EvtaNia.Services
{
    public partial class Log4NetService
    {
        /// <summary>
        /// Gets the full path of the file that the configured file appender writes, or null when
        /// the configuration set up no file appender.
        /// </summary>
        public string GetFileName()
            => _log?.Logger.Repository.GetAppenders().OfType<FileAppender>().FirstOrDefault()?.File;
    }
}
