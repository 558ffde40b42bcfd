namespace DranoTec.getTimeStampService {
    using System;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="TimeStampWSSOAP", Namespace="https://eip.calsavex.gov.my/services")]
    public class TimeStampWS : System.Web.Services.Protocols.SoapHttpClientProtocol {

		public TimeStampWS():base() {
			string url = System.Configuration.ConfigurationManager.AppSettings.Get("TimeStampService");
			this.Url = url;
		}

		/// <remarks/>
		public TimeStampWS(string url)
        {
            
            this.Url = url;
        }
        
        /// <remarks/>
        public event CallTimeStampWSCompletedEventHandler CallTimeStampWSCompleted;
        

		/// <remarks/>
		[System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://eip.calsavex.gov.my/services/NewOperation", RequestElementName="getTimeStampRequest", RequestNamespace="https://eip.calsavex.gov.my/services", ResponseElementName="getTimeStampResponse", ResponseNamespace="https://eip.calsavex.gov.my/services", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[return: System.Xml.Serialization.XmlElementAttribute("errCode", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string CallTimeStampWS([System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] getTimeStampRequestSource source, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string transactionID, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string username, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string password, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] getTimeStampRequestEventName eventName, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] getTimeStampRequestData data, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] out string errMsg, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] out string timestampToken) {
			object[] results = this.Invoke("CallTimeStampWS", new object[] {
						source,
						transactionID,
						username,
						password,
						eventName,
						data});
			errMsg = ((string)(results[1]));
			timestampToken = ((string)(results[2]));
			return ((string)(results[0]));
		}
        
        /// <remarks/>
        public void CallTimeStampWSAsync(getTimeStampRequestSource source, string transactionID, string username, string password, getTimeStampRequestEventName eventName, getTimeStampRequestData data) {
            this.CallTimeStampWSAsync(source, transactionID, username, password, eventName, data, null);
        }
        
        /// <remarks/>
        public void CallTimeStampWSAsync(getTimeStampRequestSource source, string transactionID, string username, string password, getTimeStampRequestEventName eventName, getTimeStampRequestData data, object userState) {
            if ((this.CallTimeStampWSOperationCompleted == null)) {
                this.CallTimeStampWSOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCallTimeStampWSOperationCompleted);
            }
            this.InvokeAsync("CallTimeStampWS", new object[] {
                        source,
                        transactionID,
                        username,
                        password,
                        eventName,
                        data}, this.CallTimeStampWSOperationCompleted, userState);
        }
        
		private System.Threading.SendOrPostCallback CallTimeStampWSOperationCompleted;
        
        private void OnCallTimeStampWSOperationCompleted(object arg) {
            if ((this.CallTimeStampWSCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CallTimeStampWSCompleted(this, new CallTimeStampWSCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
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
	public class getTimeStampRequestData {

		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string PdfHash;
	}  

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://eip.calsavex.gov.my/services")]
    public enum getTimeStampRequestSource {

    	/// <remarks/>
    	TGATE,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://eip.calsavex.gov.my/services")]
    public enum getTimeStampRequestEventName {

    	/// <remarks/>
    	getTimeStamp,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
    public delegate void CallTimeStampWSCompletedEventHandler(object sender, CallTimeStampWSCompletedEventArgs e);


[System.CodeDom.Compiler.GeneratedCodeAttribute("XamarinStudio", "8.3.11.1")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class CallTimeStampWSCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    private object[] results;
    
    internal CallTimeStampWSCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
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

	/// <remarks/>
	public string timestampToken {
		get {
			this.RaiseExceptionIfNecessary();
			return ((string)(this.results[2]));
		}
	}
}
}
