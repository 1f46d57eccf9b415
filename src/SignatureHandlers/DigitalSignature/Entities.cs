using System.Linq;

namespace TeldaBex.SignatureHandlers.DigitalSignature
{
    /// <summary>
    /// Class to receive request body in C# from KIOSK SDK
    /// </summary>
    public class CertificateBody
    {
        /// <summary>
        /// Certificate sent in the request body as a Base64 string.
        /// </summary>
        public string Base64Cert { get; set; }
    }

    /// <summary>
    /// Class to encapsulate certificate properties in a result body to KIOSK SDK
    /// </summary>
    public class CertificateResult
    {
        /// <summary>
        /// Certificate has been revoked, please check in the verifier
        /// </summary>
        public bool Revoked { get; set; } = false;

        /// <summary>
        /// CRL has been checked (used in setups where a changed CRL file may have an impact on the result).
        /// If this is set to false, you should perform an additional CRL chek after collecting the SignData.
        /// </summary>
        public bool CrlChecked { get; set; } = false;

        /// <summary>
        /// verified cert based on qualified QCStatements
        /// </summary>
        public bool Qualified { get; set; } = false;

        /// <summary>
        /// cert is valid (time)
        /// </summary>
        public bool ValidDate { get; set; } = false;

        /// <summary>
        /// (the undermost cert in the cert chain is available and not in the trusted root store)
        /// </summary>
        public bool UntrustedRoot { get; set; } = false;
    }

    /// <summary>
    /// Class to encapsulate an error description in a result body to KIOSK SDK
    /// </summary>
    public class ErrorDescription
    {
        /// <summary>
        /// optional description of error
        /// </summary>
        public string Description { get; set; } 
    }

    /// <summary>
    /// Result body telling the kiosk whether a certificate should be listed.
    /// </summary>
    public class CertificateFilterResult
    {
        /// <summary>
        /// Has no initialiser, so it is false unless set.
        /// </summary>
        public bool Show { get; set; }
    }
}
