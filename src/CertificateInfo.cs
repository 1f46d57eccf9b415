/*
 * Plain data holder for an X.509 certificate's subject, issuer, thumbprint, description, issued-to
 * and issued-by names, and validity window.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace TeldaBex
{
    public class CertificateInfo
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string Thumbprint { get; set; }
        public string Description { get; set; }
        public string IssuedTo { get; set; }
        public string IssuedBy { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
    }
}
