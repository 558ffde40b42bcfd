namespace DranoTec.CertVerifierService {
	using System;
	using System.Web.Services;
	using System.ComponentModel;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Web.Services.WebServiceBindingAttribute(Name = "MTIDCertVerifierWSSOAP", Namespace = "https://eip.calsavex.gov.my/services")]
	public class MTIDCertVerifierWS : System.Web.Services.Protocols.SoapHttpClientProtocol {

		public MTIDCertVerifierWS():base() {
			var url = System.Configuration.ConfigurationManager.AppSettings.Get("CertVerifierService");
			this.Url = url;
		}

		/// <remarks/>
		public MTIDCertVerifierWS(string url) {
			
			this.Url = url;
		}

		/// <remarks/>
		public event CallMTIDCertVerifierWSCompletedEventHandler CallMTIDCertVerifierWSCompleted;


		/// <remarks/>
		[System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://eip.calsavex.gov.my/services/NewOperation", RequestElementName = "VerifyCertRequest", RequestNamespace = "https://eip.calsavex.gov.my/services", ResponseElementName = "VerifyCertResponse", ResponseNamespace = "https://eip.calsavex.gov.my/services", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[return: System.Xml.Serialization.XmlElementAttribute("errCode", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string CallMTIDCertVerifierWS([System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] VerifyCertRequestSource source, [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] string transactionID, [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] string username, [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] string password, [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] VerifyCertRequestEventName eventName, [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] VerifyCertRequestData data, [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] out string errMsg) {
			object[] results = this.Invoke("CallMTIDCertVerifierWS", new object[] {
						source,
						transactionID,
						username,
						password,
						eventName,
						data});
			errMsg = ((string)(results[1]));
			return ((string)(results[0]));
		}

		/// <remarks/>
		public void CallMTIDCertVerifierWSAsync(VerifyCertRequestSource source, string transactionID, string username, string password, VerifyCertRequestEventName eventName, VerifyCertRequestData data) {
			this.CallMTIDCertVerifierWSAsync(source, transactionID, username, password, eventName, data, null);
		}

		/// <remarks/>
		public void CallMTIDCertVerifierWSAsync(VerifyCertRequestSource source, string transactionID, string username, string password, VerifyCertRequestEventName eventName, VerifyCertRequestData data, object userState) {
			if ((this.CallMTIDCertVerifierWSOperationCompleted == null)) {
				this.CallMTIDCertVerifierWSOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCallMTIDCertVerifierWSOperationCompleted);
			}
			this.InvokeAsync("CallMTIDCertVerifierWS", new object[] {
						source,
						transactionID,
						username,
						password,
						eventName,
						data}, this.CallMTIDCertVerifierWSOperationCompleted, userState);
		}

		private System.Threading.SendOrPostCallback CallMTIDCertVerifierWSOperationCompleted;

		private void OnCallMTIDCertVerifierWSOperationCompleted(object arg) {
			if ((this.CallMTIDCertVerifierWSCompleted != null)) {
				System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
				this.CallMTIDCertVerifierWSCompleted(this, new CallMTIDCertVerifierWSCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
			}
		}

		/// <remarks/>
		public new void CancelAsync(object userState) {
			base.CancelAsync(userState);
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://eip.calsavex.gov.my/services")]
	[System.Serializable()]
	public class VerifyCertRequestData {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string x509Certificate;
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://eip.calsavex.gov.my/services")]
	public enum VerifyCertRequestSource {

		/// <remarks/>
		TGATE,
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://eip.calsavex.gov.my/services")]
	public enum VerifyCertRequestEventName {

		/// <remarks/>
		CertVerifierService,
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
	public delegate void CallMTIDCertVerifierWSCompletedEventHandler(object sender, CallMTIDCertVerifierWSCompletedEventArgs e);


[System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class CallMTIDCertVerifierWSCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
	
	private object[] results;
	
	internal CallMTIDCertVerifierWSCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
			base(exception, cancelled, userState) {
		this.results = results;
	}

	/// <remarks/>
	public string Result {
		get {
			this.RaiseExceptionIfNecessary();
			return ((string)(this.results[0]));
		}
	}

	/// <remarks/>
	public string errMsg {
		get {
			this.RaiseExceptionIfNecessary();
			return ((string)(this.results[1]));
		}
	}
}
}
