/*
 * Requests a timestamp token for a PDF hash from the TimeStampWS service and returns the outcome
 * as a StatusInfo. The service username and password come from the wsUsername and wsPassword app
 * settings. The service's result code, message and token are copied into the result without being
 * checked, so callers must inspect ErrCode themselves.
 */
using System;
using log4net;
using System.Reflection;
using DranoTec.getTimeStampService;

namespace DranoTec.Helper
{
   public class GetTimeStampWSClient
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public StatusInfo GetTimeStamp(string pdfhash)
        {
            StatusInfo status = new StatusInfo();
            string resultMessage = null;
            string tsToken = null;

            String wsUsername = System.Configuration.ConfigurationManager.AppSettings.Get("wsUsername");
            String wsPassword = System.Configuration.ConfigurationManager.AppSettings.Get("wsPassword");
            // The transaction ID is the local time to the second in yyyyMMddHHmmss form, which
            // gives 14 digits, so two calls in the same second share an ID.
            string txnID = DateTime.Now.ToString("yyyyMMddHHmmss");
            getTimeStampService.TimeStampWS tsClient = new getTimeStampService.TimeStampWS();
            getTimeStampService.getTimeStampRequestData requestObj = new getTimeStampService.getTimeStampRequestData();
            requestObj.PdfHash = pdfhash;

            String result = tsClient.CallTimeStampWS(getTimeStampService.getTimeStampRequestSource.TGATE,
                                                   txnID,
                                                     wsUsername,
                                                     wsPassword,
                                                     getTimeStampService.getTimeStampRequestEventName.getTimeStamp,
                                                     requestObj,
                                                     out resultMessage,
                                                     out tsToken);

            //add log txid
            log.Info("TxID : " + txnID);
            log.Info("TimeStampWS calls result: " + result + " - " + resultMessage);

            // Result code, message and token are passed on exactly as the service returned them,
            // and a null token gets no special handling.
            status.ErrCode = result;
            status.ErrMsg = resultMessage;
            status.TsToken = tsToken;

            return status;
        }
    }
}
