/*
 * Sends a PEM certificate to the certificate verifier web service and returns the service's result
 * code and message in a StatusInfo. The credentials come from app settings, and the request time
 * serves as the transaction ID.
 */
using System;
using DranoTec.CertVerifierService;
using System.Reflection;

using log4net;

namespace DranoTec.Helper
{
	public class CertVerifierWSClient
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public StatusInfo GetCertStatus(string x509certString)
        {
			StatusInfo result = new StatusInfo();

            string resultStr = null;

            // AppSettings.Get returns null for a missing key, and the value is passed on
            // unchanged.
            var wsUsername = System.Configuration.ConfigurationManager.AppSettings.Get("wsUsername");
            var wsPassword = System.Configuration.ConfigurationManager.AppSettings.Get("wsPassword");

            //TxID is yyyyMMddHHmmss()
            var reqDateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");

			CertVerifierService.MTIDCertVerifierWS verifierClient = new CertVerifierService.MTIDCertVerifierWS();
			CertVerifierService.VerifyCertRequestData requestData = new CertVerifierService.VerifyCertRequestData();

			requestData.x509Certificate = x509certString;

            // The call's return value becomes ErrCode and the out text becomes ErrMsg.
            // ReadSoftCert interprets "000", "-301", "-203" and "-204".
            var CertVerifierWSClientResult = verifierClient.CallMTIDCertVerifierWS(CertVerifierService.VerifyCertRequestSource.TGATE, reqDateTime, wsUsername, wsPassword, CertVerifierService.VerifyCertRequestEventName.CertVerifierService,
                                                                              requestData, out resultStr);

			log.Info("TxID : " + reqDateTime);

			log.Info("CertVerifierWS calls result: " + CertVerifierWSClientResult + " - " + resultStr);

			result.ErrCode = CertVerifierWSClientResult;
			result.ErrMsg = resultStr;


			return result;
		}
	}
}
