using EvtaNia.Models;
using System.Security.Cryptography.X509Certificates;

namespace EvtaNia.Services
{
    /// <summary>
    /// Certificates are identified by serial number, which is the same string
    /// SettingsModel.SignCertificate stores. Requests are added and removed as models and found
    /// again by file name. ProcessSign returns its result for one request and file as bytes.
    /// </summary>
    public interface ISignService
    {
        /// <summary>
        /// Processes FOL Sign.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        byte[] ProcessSign(FOLRequestModel request, string filePath);

        /// <summary>
        /// Show dialog for choosing <see cref="X509Certificate2"/> certificate. (<see cref="X509SelectStoreFlag"/>)
        /// </summary>
        /// <returns></returns>
        X509Certificate2 ChooseCertificate();

        /// <summary>
        /// Find <see cref="X509Certificate2"/> by serial number. (<see cref="X509SelectStoreFlag"/>)
        /// </summary>
        /// <param name="serialNumber">Serial number of certificate.</param>
        /// <returns></returns>
        X509Certificate2 FindCertificate(string serialNumber);

        /// <summary>
        /// All info about certificate as <see cref="string"/>.
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        string GetCertificateInfo(X509Certificate2 certificate);

        /// <summary>
        /// All info about certificate as <see cref="string"/> based on serial number.
        /// </summary>
        /// <param name="certificateSerialNumber"></param>
        /// <returns></returns>
        string GetCertificateInfo(string certificateSerialNumber);

        /// <summary>
        /// Add request for FOL sign.
        /// </summary>
        /// <param name="request"></param>
        void AddFOLRequest(FOLRequestModel request);

        /// <summary>
        /// Remove request for FOL sign.
        /// </summary>
        /// <param name="request"></param>
        void RemoveFOLRequest(FOLRequestModel request);

        FOLRequestModel GetFOLRequest(string fileName);
    }
}
