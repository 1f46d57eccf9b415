/*
 * Declares the workstep operations as typed calls: GetTransactionInfo yields a
 * TransactionInformation from a client id, and every other member takes a workstep id plus that
 * TransactionInformation as its last argument. Most members answer with a
 * ClientWorkstepInformation, while PrepareSignature returns raw bytes, FinalizeSignature takes the
 * signature as bytes, and DocumentHashForBinding returns a string.
 */
using xyzmo.WorkstepController.Types;

namespace TeldaBex.SSP
{
    /// <summary>
    /// The workstep SOAP service as the signature handlers use it.
    /// </summary>
    public interface IXyzmoService
    {
        TransactionInformation GetTransactionInfo(string clientId, bool returnWsInfo = false, string transactionId = null, string userId = "");
        byte[] PrepareSignature(string workstepId, SignaturePreparation preparation, TransactionInformation transactionInfo);
        ClientWorkstepInformation FinalizeSignature(string workstepId, byte[] signature, TransactionInformation transactionInfo);
        ClientWorkstepInformation FinishWorkstep(string workstepId, TransactionInformation transactionInfo);
        ClientWorkstepInformation GetWorkstepInfo(string workstepId, TransactionInformation transactionInfo);
        ClientWorkstepInformation SignWorkstepDocument(string workstepId, Signature signatureConfig, TransactionInformation transactionInfo);
        string DocumentHashForBinding(string workstepId, string hashAlgo, TransactionInformation transactionInfo);
        ClientWorkstepInformation AuthenticateWorkstep(string workstepId, string provider, string code, TransactionInformation transactionInfo);
    }
}
