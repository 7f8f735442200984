namespace PrepareFilesForProcessing.ServiceReference1 {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference1.IFileConverterProService2")]
    public interface IFileConverterProService2 {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/UploadJob", ReplyAction="http://tempuri.org/IFileConverterProService2/UploadJobResponse")]
        JobResult UploadJob(string ext, byte[] data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/Auth", ReplyAction="http://tempuri.org/IFileConverterProService2/AuthResponse")]
        string Auth(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/UploadJobEx", ReplyAction="http://tempuri.org/IFileConverterProService2/UploadJobExResponse")]
        JobResult UploadJobEx(string ext, string settingsName, int maxPage, byte[] data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/UploadJobEx2", ReplyAction="http://tempuri.org/IFileConverterProService2/UploadJobEx2Response")]
        JobResult UploadJobEx2(string ext, string settingsName, int maxPage, string outExts, byte[] data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/UploadJobEx3", ReplyAction="http://tempuri.org/IFileConverterProService2/UploadJobEx3Response")]
        JobResult UploadJobEx3(string ext, string settingsName, int maxPage, string outExts, string label, byte[] data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/UploadJobEx4", ReplyAction="http://tempuri.org/IFileConverterProService2/UploadJobEx4Response")]
        JobResult UploadJobEx4(string ext, string settingsName, int maxPage, string outExts, string label, byte[] data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/UploadJobEx5", ReplyAction="http://tempuri.org/IFileConverterProService2/UploadJobEx5Response")]
        JobResult UploadJobEx5(string ext, string settingsName, int maxPage, string outExts, string label, int priority, byte[] data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetNrOfPages", ReplyAction="http://tempuri.org/IFileConverterProService2/GetNrOfPagesResponse")]
        int GetNrOfPages(string jobID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetStatus", ReplyAction="http://tempuri.org/IFileConverterProService2/GetStatusResponse")]
        int GetStatus(string jobID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetJob", ReplyAction="http://tempuri.org/IFileConverterProService2/GetJobResponse")]
        JobResult GetJob(string jobID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetOwnJobs", ReplyAction="http://tempuri.org/IFileConverterProService2/GetOwnJobsResponse")]
        JobResult[] GetOwnJobs(int status);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetAllJobs", ReplyAction="http://tempuri.org/IFileConverterProService2/GetAllJobsResponse")]
        JobResult[] GetAllJobs(int status);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetResultCount", ReplyAction="http://tempuri.org/IFileConverterProService2/GetResultCountResponse")]
        int GetResultCount(string jobID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetResultExt", ReplyAction="http://tempuri.org/IFileConverterProService2/GetResultExtResponse")]
        string GetResultExt(string jobID, int index);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetResultMimeType", ReplyAction="http://tempuri.org/IFileConverterProService2/GetResultMimeTypeResponse")]
        string GetResultMimeType(string jobID, int index);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/DownloadResult", ReplyAction="http://tempuri.org/IFileConverterProService2/DownloadResultResponse")]
        byte[] DownloadResult(string jobID, int index, bool removeFile);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/RemoveJob", ReplyAction="http://tempuri.org/IFileConverterProService2/RemoveJobResponse")]
        void RemoveJob(string jobID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetSettingsCollection", ReplyAction="http://tempuri.org/IFileConverterProService2/GetSettingsCollectionResponse")]
        EngineSettings[] GetSettingsCollection();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetSettingsCollection2", ReplyAction="http://tempuri.org/IFileConverterProService2/GetSettingsCollection2Response")]
        EngineSettings2[] GetSettingsCollection2();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetAvailablePages", ReplyAction="http://tempuri.org/IFileConverterProService2/GetAvailablePagesResponse")]
        int GetAvailablePages();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetNrOfPagesInQueue", ReplyAction="http://tempuri.org/IFileConverterProService2/GetNrOfPagesInQueueResponse")]
        int GetNrOfPagesInQueue();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetNrOfDocumentsInQueue", ReplyAction="http://tempuri.org/IFileConverterProService2/GetNrOfDocumentsInQueueResponse")]
        int GetNrOfDocumentsInQueue();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetAvgSecPerPage", ReplyAction="http://tempuri.org/IFileConverterProService2/GetAvgSecPerPageResponse")]
        int GetAvgSecPerPage();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/CancelJob", ReplyAction="http://tempuri.org/IFileConverterProService2/CancelJobResponse")]
        string CancelJob(string jobID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetServerVersion", ReplyAction="http://tempuri.org/IFileConverterProService2/GetServerVersionResponse")]
        string GetServerVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/GetServerHash", ReplyAction="http://tempuri.org/IFileConverterProService2/GetServerHashResponse")]
        int GetServerHash();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/DeleteAllJobs", ReplyAction="http://tempuri.org/IFileConverterProService2/DeleteAllJobsResponse")]
        int DeleteAllJobs();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/EnumJobs", ReplyAction="http://tempuri.org/IFileConverterProService2/EnumJobsResponse")]
        JobEnum EnumJobs(JobEnumFilter filter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/EnumJobsGetPage", ReplyAction="http://tempuri.org/IFileConverterProService2/EnumJobsGetPageResponse")]
        JobResult[] EnumJobsGetPage(int enumID, int pageIndex);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFileConverterProService2/DeleteJobs", ReplyAction="http://tempuri.org/IFileConverterProService2/DeleteJobsResponse")]
        int DeleteJobs(int days);
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://tempuri.org/")]
    public partial class JobResult : object, System.ComponentModel.INotifyPropertyChanged {
        
        private string jobIDField;
        
        private string jobLabelField;
        
        private int statusField;
        
        private string exceptionMsgField;
        
        private object processingTimeField;
        
        private System.DateTime recieveTimeField;
        
        private System.DateTime startTimeField;
        
        private System.DateTime endTimeField;
        
        private int pagesField;
        
        private int availablePagesField;
        
        private string clientIPField;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string jobID {
            get {
                return this.jobIDField;
            }
            set {
                this.jobIDField = value;
                this.RaisePropertyChanged("jobID");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string jobLabel {
            get {
                return this.jobLabelField;
            }
            set {
                this.jobLabelField = value;
                this.RaisePropertyChanged("jobLabel");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public int status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
                this.RaisePropertyChanged("status");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string exceptionMsg {
            get {
                return this.exceptionMsgField;
            }
            set {
                this.exceptionMsgField = value;
                this.RaisePropertyChanged("exceptionMsg");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=4)]
        public object processingTime {
            get {
                return this.processingTimeField;
            }
            set {
                this.processingTimeField = value;
                this.RaisePropertyChanged("processingTime");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=5)]
        public System.DateTime recieveTime {
            get {
                return this.recieveTimeField;
            }
            set {
                this.recieveTimeField = value;
                this.RaisePropertyChanged("recieveTime");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=6)]
        public System.DateTime startTime {
            get {
                return this.startTimeField;
            }
            set {
                this.startTimeField = value;
                this.RaisePropertyChanged("startTime");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=7)]
        public System.DateTime endTime {
            get {
                return this.endTimeField;
            }
            set {
                this.endTimeField = value;
                this.RaisePropertyChanged("endTime");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public int pages {
            get {
                return this.pagesField;
            }
            set {
                this.pagesField = value;
                this.RaisePropertyChanged("pages");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public int availablePages {
            get {
                return this.availablePagesField;
            }
            set {
                this.availablePagesField = value;
                this.RaisePropertyChanged("availablePages");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string clientIP {
            get {
                return this.clientIPField;
            }
            set {
                this.clientIPField = value;
                this.RaisePropertyChanged("clientIP");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://tempuri.org/")]
    public partial class EngineSettings : object, System.ComponentModel.INotifyPropertyChanged {
        
        private string nameField;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
                this.RaisePropertyChanged("Name");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://tempuri.org/")]
    public partial class EngineSettings2 : object, System.ComponentModel.INotifyPropertyChanged {
        
        private string nameField;

        private int originalSizeField;

        private int originalMarginVerticalField;
        
        private int originalMarginHorizontalField;
        
        private int originalPageCountField;
        
        private string clientIPField;

        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
                this.RaisePropertyChanged("Name");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public int originalSize {
            get {
                return this.originalSizeField;
            }
            set {
                this.originalSizeField = value;
                this.RaisePropertyChanged("originalSize");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public int originalMarginVertical {
            get {
                return this.originalMarginVerticalField;
            }
            set {
                this.originalMarginVerticalField = value;
                this.RaisePropertyChanged("originalMarginVertical");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public int originalMarginHorizontal {
            get {
                return this.originalMarginHorizontalField;
            }
            set {
                this.originalMarginHorizontalField = value;
                this.RaisePropertyChanged("originalMarginHorizontal");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public int originalPageCount {
            get {
                return this.originalPageCountField;
            }
            set {
                this.originalPageCountField = value;
                this.RaisePropertyChanged("originalPageCount");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string clientIP {
            get {
                return this.clientIPField;
            }
            set {
                this.clientIPField = value;
                this.RaisePropertyChanged("clientIP");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://tempuri.org/")]
    public partial class JobEnum : object, System.ComponentModel.INotifyPropertyChanged {
        
        private int enumIdField;
        
        private System.DateTime timestampField;
        
        private int pageCountField;
        
        private int jobCountField;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public int enumId {
            get {
                return this.enumIdField;
            }
            set {
                this.enumIdField = value;
                this.RaisePropertyChanged("enumId");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public System.DateTime timestamp {
            get {
                return this.timestampField;
            }
            set {
                this.timestampField = value;
                this.RaisePropertyChanged("timestamp");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public int pageCount {
            get {
                return this.pageCountField;
            }
            set {
                this.pageCountField = value;
                this.RaisePropertyChanged("pageCount");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=3)]
        public int jobCount {
            get {
                return this.jobCountField;
            }
            set {
                this.jobCountField = value;
                this.RaisePropertyChanged("jobCount");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://tempuri.org/")]
    public partial class JobEnumFilter : object, System.ComponentModel.INotifyPropertyChanged {
        
        private string sendingHostField;
        
        private System.DateTime timestampField;
        
        private int periodField;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string sendingHost {
            get {
                return this.sendingHostField;
            }
            set {
                this.sendingHostField = value;
                this.RaisePropertyChanged("sendingHost");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public System.DateTime timestamp {
            get {
                return this.timestampField;
            }
            set {
                this.timestampField = value;
                this.RaisePropertyChanged("timestamp");
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public int period {
            get {
                return this.periodField;
            }
            set {
                this.periodField = value;
                this.RaisePropertyChanged("period");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
