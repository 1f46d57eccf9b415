using Microsoft.Win32;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TeldaBex.SignatureHandlers.DigitalSignature;

namespace TeldaBex
{
    /// <summary>
    /// Helpers shared by the hub, the kiosk and the signature handlers: the program's folder and
    /// version, per-user values, machine ids, the user's signing certificates and images.
    /// </summary>
    public static class DriverUtil
    {
        public static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

        public static string Version()
        {
            return FileVersionInfo.GetVersionInfo(typeof(DriverUtil).Assembly.Location).FileVersion;
        }

        /// <summary>
        /// Per-user values are kept in the user environment (HKCU\Environment), so they outlive
        /// the process.
        /// </summary>
        public static string GetEnvVar(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey("Environment"))
            {
                return key?.GetValue(name) as string;
            }
        }

        public static void SetEnvVar(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey("Environment"))
            {
                key.SetValue(name, value);
            }
        }

        public static string GetUserName()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// Hardware id of this machine: a SHA-256 over the MAC addresses of its network
        /// interfaces, in hex.
        /// </summary>
        public static string UserId()
        {
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(x => x.GetPhysicalAddress().ToString())
                .Where(x => x.Length > 0)
                .OrderBy(x => x);
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join(";", macs)));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        public static string LicenceId()
        {
            return LicenceId(false);
        }

        /// <summary>
        /// Client id of this machine and user, as a GUID made from the hardware id and the user
        /// name. The envelope form wraps it in braces.
        /// </summary>
        public static string LicenceId(bool envelope)
        {
            using (var md5 = MD5.Create())
            {
                var id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(UserId() + "|" + GetUserName())));
                return id.ToString(envelope ? "B" : "D");
            }
        }

        private static List<X509Certificate2> StoreSigningCertificates()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Cast<X509Certificate2>().Where(x => x.HasPrivateKey && x.Extensions.OfType<X509KeyUsageExtension>()
                    .All(u => (u.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0)).ToList();
            }
            finally
            {
                store.Close();
            }
        }

        private static CertificateInfo ToCertificateInfo(X509Certificate2 cert)
        {
            return new CertificateInfo
            {
                Subject = cert.Subject,
                Issuer = cert.Issuer,
                Thumbprint = cert.Thumbprint,
                Description = cert.FriendlyName,
                IssuedTo = GetSubjectName(cert),
                IssuedBy = GetIssuerName(cert),
                ValidFrom = cert.NotBefore,
                ValidTo = cert.NotAfter
            };
        }

        /// <summary>
        /// Certificates of CurrentUser\My that have a private key and may sign.
        /// </summary>
        public static List<CertificateInfo> SigningCertificates()
        {
            return StoreSigningCertificates().Select(ToCertificateInfo).ToList();
        }

        /// <summary>
        /// Only the certificates that the eSig server shows for this workstep. Each is posted as
        /// a CertificateBody; a failed call ends the listing with ERROR_OTHER.
        /// </summary>
        public static List<CertificateInfo> SigningCertificates(string eSigUrl, string workstepId)
        {
            var client = new RestClient(eSigUrl);
            return StoreSigningCertificates().Where(cert =>
            {
                var request = new RestRequest("signing/worksteps/{workstepId}/filterCertificate", Method.POST);
                request.AddUrlSegment("workstepId", workstepId);
                request.AddJsonBody(new CertificateBody { Base64Cert = Convert.ToBase64String(cert.RawData) });
                IRestResponse response = client.Execute(request);
                if (!response.IsSuccessful)
                {
                    throw new TeldaBexException(DriverReturnStatus.ERROR_OTHER, "SigningCertificates: " + (response.ErrorMessage ?? response.StatusDescription));
                }
                return Newtonsoft.Json.JsonConvert.DeserializeObject<CertificateFilterResult>(response.Content).Show;
            }).Select(ToCertificateInfo).ToList();
        }

        public static X509Certificate2 GetCertificate(string thumbprint)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault();
            }
            finally
            {
                store.Close();
            }
        }

        public static string GetSubjectName(X509Certificate2 cert)
        {
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }

        public static string GetIssuerName(X509Certificate2 cert)
        {
            return cert.GetNameInfo(X509NameType.SimpleName, true);
        }

        public static Bitmap NewBitmap(int width, int height, Color color)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
            }
            return bitmap;
        }

        /// <summary>
        /// RSA PKCS#1 signature of a SHA-256 document hash with the certificate's private key.
        /// </summary>
        public static byte[] SignHash(byte[] hash, X509Certificate2 cert)
        {
            using (var rsa = cert.GetRSAPrivateKey())
            {
                return rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
