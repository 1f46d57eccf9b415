/*
 * Calls the workstep SOAP service through WCF. The ProcessWorkstepControllerSoap contract ties
 * each method to the SOAP action the service expects. ProcessWorkstepControllerSoapClient
 * implements that same contract by passing every call, arguments unchanged, to the channel that
 * ClientBase builds from the binding and address given to its constructor.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace TeldaBex.SSP.Process
{
    /// <summary>
    /// The workstep service (ASMX, SOAP 1.1). Every argument and answer is an XML string.
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/")]
    public interface ProcessWorkstepControllerSoap
    {
        /// <summary>
        /// Each Action is sent as the request's SOAPAction and must equal what the service expects
        /// for that operation. The contract Namespace sets the XML namespace of the request and
        /// answer elements. If either differs from the service, the call fails.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/GetWorkstepInformation_v2")]
        string GetWorkstepInformation_v2(string workstepId, string transactionInformation);

        [OperationContract(Action = "http://tempuri.org/PrepareSignWorkstepDocument_v2")]
        string PrepareSignWorkstepDocument_v2(string workstepId, string signaturePreparation, string transactionInformation);

        [OperationContract(Action = "http://tempuri.org/FinalizeSignWorkstepDocument_v2")]
        string FinalizeSignWorkstepDocument_v2(string workstepId, string finalizeSignatureConfiguration, string transactionInformation);

        [OperationContract(Action = "http://tempuri.org/FinishWorkstep_v2")]
        string FinishWorkstep_v2(string workstepId, string transactionInformation);

        [OperationContract(Action = "http://tempuri.org/SignWorkstepDocument_v2")]
        string SignWorkstepDocument_v2(string workstepId, string signature, string transactionInformation);

        [OperationContract(Action = "http://tempuri.org/RetrieveDocumentHashForDocumentBinding_v2")]
        string RetrieveDocumentHashForDocumentBinding_v2(string workstepId, string hashAlgorithm, string transactionInformation);

        [OperationContract(Action = "http://tempuri.org/AuthenticateForWorkstep_v1")]
        string AuthenticateForWorkstep_v1(string workstepId, string authenticationProvider, string authenticationCode, string transactionInformation);
    }

    public class ProcessWorkstepControllerSoapClient : ClientBase<ProcessWorkstepControllerSoap>, ProcessWorkstepControllerSoap
    {
        /// <summary>
        /// The binding must produce SOAP 1.1 messages, as BasicHttpBinding does. Its
        /// MaxReceivedMessageSize and reader quotas cap how large an XML answer may be, and a
        /// larger answer fails the call.
        /// </summary>
        public ProcessWorkstepControllerSoapClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Calls block until the answer arrives or the binding's send timeout passes. A SOAP fault
        /// from the service surfaces as a FaultException. After a communication error the channel
        /// is faulted, so the client must be aborted and a new one created.
        /// </summary>
        public string GetWorkstepInformation_v2(string workstepId, string transactionInformation)
            => Channel.GetWorkstepInformation_v2(workstepId, transactionInformation);

        public string PrepareSignWorkstepDocument_v2(string workstepId, string signaturePreparation, string transactionInformation)
            => Channel.PrepareSignWorkstepDocument_v2(workstepId, signaturePreparation, transactionInformation);

        public string FinalizeSignWorkstepDocument_v2(string workstepId, string finalizeSignatureConfiguration, string transactionInformation)
            => Channel.FinalizeSignWorkstepDocument_v2(workstepId, finalizeSignatureConfiguration, transactionInformation);

        public string FinishWorkstep_v2(string workstepId, string transactionInformation)
            => Channel.FinishWorkstep_v2(workstepId, transactionInformation);

        public string SignWorkstepDocument_v2(string workstepId, string signature, string transactionInformation)
            => Channel.SignWorkstepDocument_v2(workstepId, signature, transactionInformation);

        public string RetrieveDocumentHashForDocumentBinding_v2(string workstepId, string hashAlgorithm, string transactionInformation)
            => Channel.RetrieveDocumentHashForDocumentBinding_v2(workstepId, hashAlgorithm, transactionInformation);

        public string AuthenticateForWorkstep_v1(string workstepId, string authenticationProvider, string authenticationCode, string transactionInformation)
            => Channel.AuthenticateForWorkstep_v1(workstepId, authenticationProvider, authenticationCode, transactionInformation);
    }
}
