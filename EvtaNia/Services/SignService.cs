using EvtaNia.Models;
using EvtaNia.Resources;
using EvtaNia.Shared;
using EvtaNia.Shared.Settings;
using EvtaNia.Shared.Signing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace EvtaNia.Services
{
    /// <summary>
    /// Provides digital signing services for documents using X.509 certificates.
    /// </summary>
    public class SignService : ISignService
    {
        private readonly ISignProvider _provider;
        private readonly ILogService _log;
        /// <summary>
        /// AddFOLRequest, RemoveFOLRequest and GetFOLRequest each take this lock around every
        /// access to the list.
        /// </summary>
        private readonly object _folRequestLocker = new object();

        /// <summary>
        /// Gets the list of active FOL requests being processed for signing.
        /// </summary>
        protected List<FOLRequestModel> FOLRequests { get; } = new List<FOLRequestModel>();

        /// <summary>
        /// Initializes a new instance of the SignService class.
        /// </summary>
        /// <param name="provider">The signing provider implementation.</param>
        /// <param name="log">The logging service for recording signing operations.</param>
        public SignService(ISignProvider provider, ILogService log)
        {
            _provider = provider;
            _log = log;
        }

        #region ISignService

        /// <summary>
        /// Signs a document using the configured certificate for an active FOL request.
        /// </summary>
        /// <param name="request">The FOL request being processed.</param>
        /// <param name="filePath">The full path to the document to sign.</param>
        /// <returns>The signed document as a byte array, or null if signing failed.</returns>
        /// <remarks>
        /// After successful signing, the FOL request is automatically removed from the active requests list.
        /// </remarks>
        public byte[] ProcessSign(FOLRequestModel request, string filePath)
        {
            // Null is returned without logging for a null request, a missing file or no configured
            // certificate. Sign failures also return null, so callers see only data or null.
            if (request == null || !System.IO.File.Exists(filePath))
                return null;
            string signCert = SettingsManager.Instance.SignCertificate;
            if (string.IsNullOrEmpty(signCert))
                return null;
            try
            {
                byte[] data = System.IO.File.ReadAllBytes(filePath);
                var result = _provider.Sign(data, signCert);

                if (result.Success)
                {
                    // A request leaves the list only after a successful sign. After a failure it
                    // stays, so GetFOLRequest still finds it for another attempt.
                    RemoveFOLRequest(request);
                    return result.Data;
                }
                else
                {
                    _log.Error(result.Message);
                    return null;
                }
            }
            catch (Exception e)
            {
                _log.Error(this, e);
                return null;
            }
        }

        /// <summary>
        /// Opens a Windows certificate selection dialog to let the user choose a certificate.
        /// </summary>
        /// <returns>The selected certificate, or null if no certificate was selected.</returns>
        /// <remarks>
        /// Only certificates that are currently valid (not expired) will be shown in the selection dialog.
        /// </remarks>
        public X509Certificate2 ChooseCertificate()
        {
            using (var store = new X509Store(StoreLocation.CurrentUser))
            {
                // X509Store(StoreLocation) opens the personal ("My") store. The filter that
                // follows checks only the validity period against local time: validOnly is false,
                // so chain and revocation are not checked. Cancelling the dialog returns null.
                store.Open(OpenFlags.ReadOnly);
                // select only currently valid certificates
                var certs = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                // selection dialogue
                var selected = X509Certificate2UI.SelectFromCollection(certs, UI.Signing_ChooseCert_Title, UI.Signing_ChooseCert_Message, X509SelectionFlag.SingleSelection);
                // get selected certificate
                var cert = selected.Count > 0 ? selected[0] : null;
                store.Close();
                return cert;
            }
        }

        /// <summary>
        /// Finds a certificate in the Windows certificate store by its serial number.
        /// </summary>
        /// <param name="serialNumber">The serial number of the certificate to find.</param>
        /// <returns>The certificate if found, null otherwise.</returns>
        public X509Certificate2 FindCertificate(string serialNumber)
        {
            using (var store = new X509Store(StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is true here, unlike in ChooseCertificate. A certificate that is
                // expired or fails chain validation is not found, so a serial number saved earlier
                // can stop resolving.
                X509Certificate2Collection certCol = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, true);
                store.Close();
                return certCol?.Count > 0
                    ? certCol[0]
                    : null;
            }
        }

        /// <summary>
        /// Retrieves the friendly name or subject name from an X.509 certificate.
        /// </summary>
        /// <param name="certificate">The certificate to get information from.</param>
        /// <returns>The certificate's friendly name if available, otherwise the subject name. Returns null if certificate is null.</returns>
        public string GetCertificateInfo(X509Certificate2 certificate)
        {
            if (certificate == null)
                return null;

            // FriendlyName is preferred; if it is empty, the subject's simple name is used, such
            // as its common name.
            if (!string.IsNullOrEmpty(certificate.FriendlyName))
                return certificate.FriendlyName;

            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }

        /// <summary>
        /// Retrieves certificate information using its serial number.
        /// </summary>
        /// <param name="certificateSerialNumber">The serial number of the certificate.</param>
        /// <returns>The certificate's friendly name or subject name, or null if the certificate is not found.</returns>
        public string GetCertificateInfo(string certificateSerialNumber) => GetCertificateInfo(FindCertificate(certificateSerialNumber));

        /// <summary>
        /// Adds a FOL request to the active requests list for tracking and signing.
        /// </summary>
        /// <param name="request">The FOL request to add.</param>
        public void AddFOLRequest(FOLRequestModel request)
        {
            lock (_folRequestLocker)
            {
                // Duplicates are not prevented. A request added twice needs two removals, because
                // Remove deletes only the first match.
                FOLRequests.Add(request);
            }
        }

        /// <summary>
        /// Removes a FOL request from the active requests list.
        /// </summary>
        /// <param name="request">The FOL request to remove.</param>
        public void RemoveFOLRequest(FOLRequestModel request)
        {
            lock (_folRequestLocker)
            {
                FOLRequests.Remove(request);
            }
        }

        /// <summary>
        /// Retrieves a FOL request by its file name from the active requests list.
        /// </summary>
        /// <param name="fileName">The file name of the FOL request to find.</param>
        /// <returns>The matching FOL request, or null if not found.</returns>
        public FOLRequestModel GetFOLRequest(string fileName)
        {
            lock (_folRequestLocker)
            {
                // FileName is compared exactly and is case-sensitive. When several requests share
                // a name, the one added earliest is returned.
                return FOLRequests.FirstOrDefault(r => r.FileName == fileName);
            }
        }

        #endregion
    }
}
