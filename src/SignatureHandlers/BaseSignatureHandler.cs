using NLog;
using RestSharp;
using System;
using System.Net;
using System.Threading;
using TeldaBex.SSP;
using xyzmo.WorkstepController.Types;

namespace TeldaBex.SignatureHandlers
{
    /// <summary>
    /// Base handler class containing the methods that all handlers require.
    /// </summary>
    internal abstract class BaseSignatureHandler
    {
        protected Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Base constructor, defined all fields
        /// </summary>
        protected BaseSignatureHandler(string workstepId, string url, string eSigUrl)
        {
            WorkstepId = workstepId;
            Url = url;
            ESigUrl = eSigUrl;
        }

        private IXyzmoService xyzmoService;

        /// <summary>
        /// Xyzmo SOAP client. Used for signing documents.
        /// </summary>
        protected IXyzmoService XyzmoService
        {
            get
            {
                // Created on first use. It stays null when Url is null, and the members below that
                // dereference it then throw.
                if (xyzmoService == null && Url != null)
                    xyzmoService = new XyzmoService(new Uri(Url));

                return xyzmoService;
            }
        }

        private TransactionInformation transInfo;
        
        /// <summary>
        /// TransactionInformation contains informations sent by web client and used when getting WorkstepInformation.
        /// </summary>
        protected TransactionInformation TransactionInfo
        {
            get
            {
                // Fetched once per handler and reused for every later SOAP call.
                if (transInfo == null)
                    transInfo = XyzmoService.GetTransactionInfo(DriverUtil.LicenceId(), true, null, DriverUtil.UserId());
                return transInfo;
            }
        }


        private ClientWorkstepInformation workstepInformation;

        /// <summary>
        /// Used to get informations about specified workstep.
        /// </summary>
        protected ClientWorkstepInformation WorkstepInformation
        {
            get
            {
                // Cached after the first read. Assigning null forces a fresh fetch, which
                // Authenticate relies on to see the new lock state.
                if (workstepInformation == null)
                    workstepInformation = XyzmoService.GetWorkstepInfo(WorkstepId, TransactionInfo);
                return workstepInformation;
            }
            set
            {
                workstepInformation = value;
            }
        }

        /// <summary>
        /// ID of the workstep that opens this web client
        /// </summary>
        public string WorkstepId { get; }

        /// <summary>
        /// URL for SOAP client
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// URL for eSig REST
        /// </summary>
        public string ESigUrl { get; }

        /// <summary>
        /// Finish workstep only if it is not already signed
        /// </summary>
        protected virtual void FinishPartial()
        {
            if (WorkstepInformation.WorkstepStatus.Finished)
                throw new TeldaBexException(BrarerixErrorCodes.WRK_ALREADY_SIGNED,"Document already signed!");
        }

        /// <summary>
        /// Key for unlocking specified workstep
        /// </summary>
        /// <returns></returns>
        private string GetWorkstepCode()
        {
            var client = new RestClient(ESigUrl);
            var request = new RestRequest("signing/worksteps/{workstepId}/code", Method.GET);
            request.AddUrlSegment("workstepId", WorkstepId);
            var response = client.Execute(request);
            // The code arrives as a quoted string, so the quotes are stripped. A body of "1234"
            // with quotes becomes 1234.
            if (response.IsSuccessful)
                return response.Content.Replace("\"", "");
            else if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                throw new TeldaBexException(BrarerixErrorCodes.WRK_LOCKED_BY_OTHER_USER, response.Content);
            }
            else
                throw new TeldaBexException(BrarerixErrorCodes.WRK_REQUIRED_CODE, "GetWorkstepCode: " + (response.ErrorMessage ?? response.StatusDescription));
        }

        /// <summary>
        /// Unlock workstep with code from the GetWorkstepCode method
        /// </summary>
        protected void Authenticate()
        {
            try
            {
                // Authentication is skipped entirely when no eSig URL is configured or the
                // returned code is blank.
                if (!string.IsNullOrWhiteSpace(ESigUrl))
                {
                    string pin = GetWorkstepCode();
                    if (!string.IsNullOrWhiteSpace(pin))
                    {
                        // Wait for up to 1 sec for the workstep to become unlocked, checking every 200 ms.
                        // It seems that sometimes the workstep becomes unlocked only a bit later (can't figure out the reason for it)
                        for (int i = 0; i < 5; i++)
                        {
                            // At most 5 attempts with 200 ms between them. If authentication is
                            // still necessary after the last one, no error is raised here.
                            XyzmoService.AuthenticateWorkstep(WorkstepId, "Pin", pin, TransactionInfo);

                            WorkstepInformation = null;

                            if (!WorkstepInformation.AuthenticationNecessary)
                                break;

                            Thread.Sleep(200);
                        }
                    }
                }
            }
            catch (TeldaBexException e) when (e.Code == BrarerixErrorCodes.WRK_LOCKED_BY_OTHER_USER || e.Code == BrarerixErrorCodes.WRK_REQUIRED_CODE)
            {
                // GetWorkstepCode's own codes reach the caller.
                throw;
            }
            catch (Exception e)
            {
                // Every other failure is rethrown as WRK_CHECKING_CODE.
                Log.Error(e, "Unable to check workstep code: " + e.Message);
                throw new TeldaBexException(BrarerixErrorCodes.WRK_CHECKING_CODE, "Unable to check workstep code!");
            }
        }

        /// <summary>
        /// Start signing
        /// </summary>
        public abstract void Sign();

    }

}
