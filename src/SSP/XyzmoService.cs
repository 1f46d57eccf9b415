/*
 * Calls the workstep controller SOAP service and turns its XML replies into typed results. The
 * constructor sets the certificate check and builds one client whose binding follows the address
 * scheme. Most calls serialize the TransactionInformation to XML, pass it with the workstep id to
 * a service operation, and send the reply through GetOkInfo, which throws unless the result is OK.
 * GetTransactionInfo builds the transaction object that callers pass to every later call. The
 * signing flow calls PrepareSignature, FinalizeSignature and FinishWorkstep in that order.
 */
using System;
using System.Xml.Linq;
using TeldaBex.SSP.Process;
using xyzmo.WorkstepController.Types;

namespace TeldaBex.SSP
{
    public class XyzmoService : IXyzmoService
    {
        private readonly ProcessWorkstepControllerSoapClient ProcessProxy;

        /// <summary>
        /// Set on ServicePointManager, so it applies to every HTTPS connection in the process that
        /// uses that callback, not only to this client.
        /// </summary>
        private static bool ValidateServerCertificate(object sender
                , System.Security.Cryptography.X509Certificates.X509Certificate certificate
                , System.Security.Cryptography.X509Certificates.X509Chain chain
                , System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public XyzmoService(Uri xyzmoProcessAddress)
        {
            // accept only server certificates without policy errors
            System.Net.ServicePointManager.ServerCertificateValidationCallback
                = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);

            var httpProcessBinding = new System.ServiceModel.BasicHttpBinding();
            // Transport security is used only when the address scheme is https, compared
            // case-insensitively; any other scheme sends without transport security.
            httpProcessBinding.Security.Mode = xyzmoProcessAddress.Scheme.ToLower() == "https" ?
                System.ServiceModel.BasicHttpSecurityMode.Transport : System.ServiceModel.BasicHttpSecurityMode.None;
            // allow large messages
            httpProcessBinding.MaxReceivedMessageSize = 10485760;

            // Every service call in this class goes through this single client.
            this.ProcessProxy = new ProcessWorkstepControllerSoapClient(httpProcessBinding,
                          new System.ServiceModel.EndpointAddress(xyzmoProcessAddress));
        }

        /// <summary>
        /// Get result information (OkInfo) if no error occurs (otherwise an exception is thrown
        /// </summary>
        /// <param name="webserviceResultString">The xml string return by the web service</param>
        /// <returns>XML document with the OkInfo child node</returns>
        private XElement GetOkInfo(string webserviceResultString)
        {
            // check if the returned result is indicating that no error occurred
            var result = WorkstepControllerResult.FromXElement(XElement.Parse(webserviceResultString));
            // On success only the OkInfo child is returned; callers parse it into their own result
            // types.
            if (result.Result == WorkstepControllerResult.BaseResult.OK)
            {
                return result.OkInfoChildNode;
            }

            // A failure with no error information still throws, with an empty message and the
            // ERROR_SWITCH_KO status.
            var errorMessage = result.ErrorInformation?.ErrorMessage;
            throw new TeldaBexException(DriverReturnStatus.ERROR_SWITCH_KO, errorMessage ?? "");
        }

        /// <summary>
        /// A null transactionId gets a new GUID; an empty string is kept as given. The product
        /// fields and the IP address are fixed values, not read from the machine.
        /// </summary>
        public TransactionInformation GetTransactionInfo(string clientId, bool returnWsInfo = false, string transactionId = null, string userId = "")
        {
            if (transactionId == null)
            {
                transactionId = Guid.NewGuid().ToString();
            }
            return new TransactionInformation
            {
                ClientId = clientId,
                ProductName = "SIGNificant SignAnywhere",
                ProductReleaseDate = "2018-07-25",
                ProductVersion = "6.5.79.23241",
                ReturnWorkstepInfo = returnWsInfo,
                UserId = userId,
                TransactionId = transactionId,
                IpAddress = "localhost"
            };
        }

        /// <summary>
        /// Returns the document hash the service computed for the prepared signature; the caller
        /// signs it and hands the signed bytes to FinalizeSignature with the same workstep id.
        /// </summary>
        public byte[] PrepareSignature(string workstepId, SignaturePreparation preparation, TransactionInformation transactionInfo)
        {
            var sig = preparation.ToXml();
            var tr = transactionInfo.ToXml();
            var result = SignaturePreparationResult.FromXElement(GetOkInfo(ProcessProxy.PrepareSignWorkstepDocument_v2(workstepId, sig, tr)));
            return result.DocumentHash;
        }

        /// <summary>
        /// Wraps the signed hash in a FinalizeSignatureConfiguration and returns the workstep state
        /// the service reports afterwards.
        /// </summary>
        public ClientWorkstepInformation FinalizeSignature(string workstepId, byte[] signature, TransactionInformation transactionInfo)
        {
            var tr = transactionInfo.ToXml();
            var sig = new FinalizeSignatureConfiguration { DocumentSignature = signature }.ToXml();
            return new ClientWorkstepInformation(GetOkInfo(ProcessProxy.FinalizeSignWorkstepDocument_v2(workstepId, sig, tr)));
        }

        /// <summary>
        /// Closes the workstep once its signatures are finalized and returns the resulting workstep
        /// information.
        /// </summary>
        public ClientWorkstepInformation FinishWorkstep(string workstepId, TransactionInformation transactionInfo)
        {
            var tr = transactionInfo.ToXml();
            return new ClientWorkstepInformation(GetOkInfo(ProcessProxy.FinishWorkstep_v2(workstepId, tr)));
        }

        /// <summary>
        /// Reads the current workstep state without changing it.
        /// </summary>
        public ClientWorkstepInformation GetWorkstepInfo(string workstepId, TransactionInformation transactionInfo)
        {
            var tr = transactionInfo.ToXml();
            return new ClientWorkstepInformation(GetOkInfo(ProcessProxy.GetWorkstepInformation_v2(workstepId, tr)));
        }

        /// <summary>
        /// Signs in a single call with a signature configuration, not with the prepare and finalize
        /// pair.
        /// </summary>
        public ClientWorkstepInformation SignWorkstepDocument(string workstepId, Signature signatureConfig, TransactionInformation transactionInfo)
        {
            var tr = transactionInfo.ToXml();
            var sig = signatureConfig.ToXml();
            return new ClientWorkstepInformation(GetOkInfo(ProcessProxy.SignWorkstepDocument_v2(workstepId, sig, tr)));
        }

        /// <summary>
        /// hashAlgo is placed as-is between the element tags. The reply string is returned raw,
        /// without the OK check that GetOkInfo applies to the other calls.
        /// </summary>
        public string DocumentHashForBinding(string workstepId, string hashAlgo, TransactionInformation transactionInfo)
        {
            var tr = transactionInfo.ToXml();
            var algo = "<hashAlgorithmIdentifier>" + hashAlgo + "</hashAlgorithmIdentifier>";
            return this.ProcessProxy.RetrieveDocumentHashForDocumentBinding_v2(workstepId, algo, tr);
        }

        /// <summary>
        /// Passes the provider name and code to the v1 authentication operation; a failed result
        /// throws through GetOkInfo.
        /// </summary>
        public ClientWorkstepInformation AuthenticateWorkstep(string workstepId, string provider, string code, TransactionInformation transactionInfo)
        {
            var tr = transactionInfo.ToXml();
            return new ClientWorkstepInformation(GetOkInfo(ProcessProxy.AuthenticateForWorkstep_v1(workstepId, provider, code, tr)));
        }
    }
}
