/*
 * Base for signing providers: subclasses implement Sign and share two helpers. One builds a failed
 * SignResult, and the other writes bytes to a new temporary file whose path the caller is left to
 * delete.
 */
using System;
using System.IO;

namespace EvtaNia.Shared.Signing
{
    public abstract class BaseSignProvider : ISignProvider
    {
        public abstract SignResult Sign(byte[] data, string certificateSerialNumber);
        protected SignResult Failed(string message) => new SignResult { Success = false, Message = message, Data = null };
        protected string CreateTempFile(byte[] data = null)
        {
            try
            {
                var tempPath = Path.GetTempPath();
                if (!string.IsNullOrEmpty(tempPath))
                {
                    // GetTempFileName creates the empty file itself, and the data then overwrites
                    // it.
                    var tempFile = Path.GetTempFileName();
                    File.WriteAllBytes(tempFile, data ?? new byte[] { });
                    return tempFile;
                }
            }
            catch
            {
                // Nothing here.
            }
            // Fallback when the system temp folder is unusable: random names from sign0.tmp to
            // sign99999.tmp in the application folder are tried until one does not exist. Errors
            // here propagate to the caller.
            var random = new Random();
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var file = "";
            do
            {
                file = $"{dir}\\sign{random.Next(100000)}.tmp";
            }
            while (File.Exists(file));
            File.WriteAllBytes(file, data ?? new byte[] { });
            return file;
        }
    }

    /// <summary>
    /// Outcome of a signing attempt; Data holds the signed bytes when Success is true and is left
    /// null by the failure paths shown.
    /// </summary>
    public class SignResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public byte[] Data { get; set; }
    }
}
