namespace ReconciliationService.com.jccsecure.jccpg {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void TrxnSearchbyStatusCompletedEventHandler(object sender, TrxnSearchbyStatusCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void TrxnSearchbyTxnDateCompletedEventHandler(object sender, TrxnSearchbyTxnDateCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void TrxnSearchbyOrderIDCompletedEventHandler(object sender, TrxnSearchbyOrderIDCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.hps.ma/PowerCARD/PaymentGateway/QueryServices")]
    public enum TrxnStatus {
        
        /// <remarks/>
        Reversed,
        
        /// <remarks/>
        Refunded,
        
        /// <remarks/>
        Captured,
        
        /// <remarks/>
        Authorized,
        
        /// <remarks/>
        Declined,
        
        /// <remarks/>
        NotCapture,
        
        /// <remarks/>
        NotCapture_ExceededCutoff,
        
        /// <remarks/>
        All,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.hps.ma/PowerCARD/PaymentGateway/QueryServices")]
    public enum ErrorId {
        
        /// <remarks/>
        Failed,
        
        /// <remarks/>
        Success,
        
        /// <remarks/>
        AuthenticatorSoapHeaderMissing,
        
        /// <remarks/>
        AuthenticatorAcquirerIDMissing,
        
        /// <remarks/>
        AuthenticatorAcquirerIDInvalid,
        
        /// <remarks/>
        AuthenticatorMerchantIDMissing,
        
        /// <remarks/>
        AuthenticatorMerchantIDInvalid,
        
        /// <remarks/>
        AuthenticatorPasswordMissing,
        
        /// <remarks/>
        AuthenticatorPasswordInvalid,
        
        /// <remarks/>
        AuthenticateHeaderGeneralError,
        
        /// <remarks/>
        TrxnSearchbyTxnDateFromDateFormat,
        
        /// <remarks/>
        TrxnSearchbyTxnDateToDateFormat,
        
        /// <remarks/>
        TrxnSearchbyTxnDateAuthenticationProcessGeneralError,
        
        /// <remarks/>
        TrxnSearchbyTxnDateAuthenticationProcessingError,
        
        /// <remarks/>
        TrxnSearchbyTxnDateAuthenticationUnknownError,
        
        /// <remarks/>
        TrxnSearchbyTxnDateAuthenticationFailure,
        
        /// <remarks/>
        TrxnSearchbyTxnDateAuthenticationInvalid,
        
        /// <remarks/>
        TrxnSearchbyTxnDateNothingRetrieved = 17,
        
        /// <remarks/>
        TrxnSearchbyStatusAuthenticationProcessGeneralError,
        
        /// <remarks/>
        TrxnSearchbyStatusAuthenticationProcessingError,
        
        /// <remarks/>
        TrxnSearchbyStatusAuthenticationUnknownError,
        
        /// <remarks/>
        TrxnSearchbyStatusAuthenticationFailure,
        
        /// <remarks/>
        TrxnSearchbyStatusAuthenticationInvalid,
        
        /// <remarks/>
        TrxnSearchbyStatusInvalidTrxnStatus,
        
        /// <remarks/>
        TrxnSearchbyStatusInvalidFromDateFormat,
        
        /// <remarks/>
        TrxnSearchbyStatusInvalidToDateFormat,
        
        /// <remarks/>
        TrxnSearchbyStatusNothingRetrieved,
        
        /// <remarks/>
        TrxnSearchbyOrderIDAuthenticationProcessGeneralError,
        
        /// <remarks/>
        TrxnSearchbyOrderIDAuthenticationProcessingError,
        
        /// <remarks/>
        TrxnSearchbyOrderIDAuthenticationUnknownError,
        
        /// <remarks/>
        TrxnSearchbyOrderIDAuthenticationFailure,
        
        /// <remarks/>
        TrxnSearchbyOrderIDAuthenticationInvalid,
        
        /// <remarks/>
        TrxnSearchbyOrderIDOrderNotFound,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class TrxnSearchbyStatusCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal TrxnSearchbyStatusCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class TrxnSearchbyTxnDateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal TrxnSearchbyTxnDateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class TrxnSearchbyOrderIDCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal TrxnSearchbyOrderIDCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
}
