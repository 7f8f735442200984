namespace PrepareFilesForProcessing.ServiceReference1 {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EngineSettings2", Namespace="http://schemas.datacontract.org/2004/07/FileConverter.Core.Pro.WCF")]
    [System.SerializableAttribute()]
    public partial class EngineSettings2 : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CoverpageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DescriptionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string EmbedSourceFilesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ExcelField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] InputFormatsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] InputFormatsMTField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string OCREngineNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] OCRLanguagesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] OutputFormatsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] OutputFormatsMTField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PDFOutputField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PDFPasswordOpenField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PDFPasswordSystemField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PageNumberField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PageNumberTextField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PowerPointField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string RegionLanguageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string StampField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] StampTextField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string StationeryOverlayField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string StationeryUnderlayField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TOCField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string WordField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ZugferdField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Coverpage {
            get {
                return this.CoverpageField;
            }
            set {
                if ((object.ReferenceEquals(this.CoverpageField, value) != true)) {
                    this.CoverpageField = value;
                    this.RaisePropertyChanged("Coverpage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Description {
            get {
                return this.DescriptionField;
            }
            set {
                if ((object.ReferenceEquals(this.DescriptionField, value) != true)) {
                    this.DescriptionField = value;
                    this.RaisePropertyChanged("Description");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EmbedSourceFiles {
            get {
                return this.EmbedSourceFilesField;
            }
            set {
                if ((object.ReferenceEquals(this.EmbedSourceFilesField, value) != true)) {
                    this.EmbedSourceFilesField = value;
                    this.RaisePropertyChanged("EmbedSourceFiles");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Excel {
            get {
                return this.ExcelField;
            }
            set {
                if ((object.ReferenceEquals(this.ExcelField, value) != true)) {
                    this.ExcelField = value;
                    this.RaisePropertyChanged("Excel");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] InputFormats {
            get {
                return this.InputFormatsField;
            }
            set {
                if ((object.ReferenceEquals(this.InputFormatsField, value) != true)) {
                    this.InputFormatsField = value;
                    this.RaisePropertyChanged("InputFormats");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] InputFormatsMT {
            get {
                return this.InputFormatsMTField;
            }
            set {
                if ((object.ReferenceEquals(this.InputFormatsMTField, value) != true)) {
                    this.InputFormatsMTField = value;
                    this.RaisePropertyChanged("InputFormatsMT");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name {
            get {
                return this.NameField;
            }
            set {
                if ((object.ReferenceEquals(this.NameField, value) != true)) {
                    this.NameField = value;
                    this.RaisePropertyChanged("Name");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OCREngineName {
            get {
                return this.OCREngineNameField;
            }
            set {
                if ((object.ReferenceEquals(this.OCREngineNameField, value) != true)) {
                    this.OCREngineNameField = value;
                    this.RaisePropertyChanged("OCREngineName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] OCRLanguages {
            get {
                return this.OCRLanguagesField;
            }
            set {
                if ((object.ReferenceEquals(this.OCRLanguagesField, value) != true)) {
                    this.OCRLanguagesField = value;
                    this.RaisePropertyChanged("OCRLanguages");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] OutputFormats {
            get {
                return this.OutputFormatsField;
            }
            set {
                if ((object.ReferenceEquals(this.OutputFormatsField, value) != true)) {
                    this.OutputFormatsField = value;
                    this.RaisePropertyChanged("OutputFormats");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] OutputFormatsMT {
            get {
                return this.OutputFormatsMTField;
            }
            set {
                if ((object.ReferenceEquals(this.OutputFormatsMTField, value) != true)) {
                    this.OutputFormatsMTField = value;
                    this.RaisePropertyChanged("OutputFormatsMT");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PDFOutput {
            get {
                return this.PDFOutputField;
            }
            set {
                if ((object.ReferenceEquals(this.PDFOutputField, value) != true)) {
                    this.PDFOutputField = value;
                    this.RaisePropertyChanged("PDFOutput");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PDFPasswordOpen {
            get {
                return this.PDFPasswordOpenField;
            }
            set {
                if ((object.ReferenceEquals(this.PDFPasswordOpenField, value) != true)) {
                    this.PDFPasswordOpenField = value;
                    this.RaisePropertyChanged("PDFPasswordOpen");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PDFPasswordSystem {
            get {
                return this.PDFPasswordSystemField;
            }
            set {
                if ((object.ReferenceEquals(this.PDFPasswordSystemField, value) != true)) {
                    this.PDFPasswordSystemField = value;
                    this.RaisePropertyChanged("PDFPasswordSystem");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PageNumber {
            get {
                return this.PageNumberField;
            }
            set {
                if ((object.ReferenceEquals(this.PageNumberField, value) != true)) {
                    this.PageNumberField = value;
                    this.RaisePropertyChanged("PageNumber");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PageNumberText {
            get {
                return this.PageNumberTextField;
            }
            set {
                if ((object.ReferenceEquals(this.PageNumberTextField, value) != true)) {
                    this.PageNumberTextField = value;
                    this.RaisePropertyChanged("PageNumberText");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PowerPoint {
            get {
                return this.PowerPointField;
            }
            set {
                if ((object.ReferenceEquals(this.PowerPointField, value) != true)) {
                    this.PowerPointField = value;
                    this.RaisePropertyChanged("PowerPoint");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RegionLanguage {
            get {
                return this.RegionLanguageField;
            }
            set {
                if ((object.ReferenceEquals(this.RegionLanguageField, value) != true)) {
                    this.RegionLanguageField = value;
                    this.RaisePropertyChanged("RegionLanguage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Stamp {
            get {
                return this.StampField;
            }
            set {
                if ((object.ReferenceEquals(this.StampField, value) != true)) {
                    this.StampField = value;
                    this.RaisePropertyChanged("Stamp");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] StampText {
            get {
                return this.StampTextField;
            }
            set {
                if ((object.ReferenceEquals(this.StampTextField, value) != true)) {
                    this.StampTextField = value;
                    this.RaisePropertyChanged("StampText");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string StationeryOverlay {
            get {
                return this.StationeryOverlayField;
            }
            set {
                if ((object.ReferenceEquals(this.StationeryOverlayField, value) != true)) {
                    this.StationeryOverlayField = value;
                    this.RaisePropertyChanged("StationeryOverlay");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string StationeryUnderlay {
            get {
                return this.StationeryUnderlayField;
            }
            set {
                if ((object.ReferenceEquals(this.StationeryUnderlayField, value) != true)) {
                    this.StationeryUnderlayField = value;
                    this.RaisePropertyChanged("StationeryUnderlay");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TOC {
            get {
                return this.TOCField;
            }
            set {
                if ((object.ReferenceEquals(this.TOCField, value) != true)) {
                    this.TOCField = value;
                    this.RaisePropertyChanged("TOC");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Word {
            get {
                return this.WordField;
            }
            set {
                if ((object.ReferenceEquals(this.WordField, value) != true)) {
                    this.WordField = value;
                    this.RaisePropertyChanged("Word");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Zugferd {
            get {
                return this.ZugferdField;
            }
            set {
                if ((object.ReferenceEquals(this.ZugferdField, value) != true)) {
                    this.ZugferdField = value;
                    this.RaisePropertyChanged("Zugferd");
                }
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
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="JobEnumFilter", Namespace="http://schemas.datacontract.org/2004/07/FileConverter.Core.Pro.WCF")]
    [System.SerializableAttribute()]
    public partial class JobEnumFilter : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime[] DateConvertedField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime[] DateCreatedField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int EnumIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LabelField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PageSizeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] SortColumnsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int StatusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string UserNameField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime[] DateConverted {
            get {
                return this.DateConvertedField;
            }
            set {
                if ((object.ReferenceEquals(this.DateConvertedField, value) != true)) {
                    this.DateConvertedField = value;
                    this.RaisePropertyChanged("DateConverted");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime[] DateCreated {
            get {
                return this.DateCreatedField;
            }
            set {
                if ((object.ReferenceEquals(this.DateCreatedField, value) != true)) {
                    this.DateCreatedField = value;
                    this.RaisePropertyChanged("DateCreated");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int EnumID {
            get {
                return this.EnumIDField;
            }
            set {
                if ((this.EnumIDField.Equals(value) != true)) {
                    this.EnumIDField = value;
                    this.RaisePropertyChanged("EnumID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Label {
            get {
                return this.LabelField;
            }
            set {
                if ((object.ReferenceEquals(this.LabelField, value) != true)) {
                    this.LabelField = value;
                    this.RaisePropertyChanged("Label");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PageSize {
            get {
                return this.PageSizeField;
            }
            set {
                if ((this.PageSizeField.Equals(value) != true)) {
                    this.PageSizeField = value;
                    this.RaisePropertyChanged("PageSize");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] SortColumns {
            get {
                return this.SortColumnsField;
            }
            set {
                if ((object.ReferenceEquals(this.SortColumnsField, value) != true)) {
                    this.SortColumnsField = value;
                    this.RaisePropertyChanged("SortColumns");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Status {
            get {
                return this.StatusField;
            }
            set {
                if ((this.StatusField.Equals(value) != true)) {
                    this.StatusField = value;
                    this.RaisePropertyChanged("Status");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserName {
            get {
                return this.UserNameField;
            }
            set {
                if ((object.ReferenceEquals(this.UserNameField, value) != true)) {
                    this.UserNameField = value;
                    this.RaisePropertyChanged("UserName");
                }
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
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="JobEnum", Namespace="http://schemas.datacontract.org/2004/07/FileConverter.Core.Pro.WCF")]
    [System.SerializableAttribute()]
    public partial class JobEnum : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int JobEnumIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PageSizeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PagesCountField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TotalJobsField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int JobEnumID {
            get {
                return this.JobEnumIDField;
            }
            set {
                if ((this.JobEnumIDField.Equals(value) != true)) {
                    this.JobEnumIDField = value;
                    this.RaisePropertyChanged("JobEnumID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PageSize {
            get {
                return this.PageSizeField;
            }
            set {
                if ((this.PageSizeField.Equals(value) != true)) {
                    this.PageSizeField = value;
                    this.RaisePropertyChanged("PageSize");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PagesCount {
            get {
                return this.PagesCountField;
            }
            set {
                if ((this.PagesCountField.Equals(value) != true)) {
                    this.PagesCountField = value;
                    this.RaisePropertyChanged("PagesCount");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalJobs {
            get {
                return this.TotalJobsField;
            }
            set {
                if ((this.TotalJobsField.Equals(value) != true)) {
                    this.TotalJobsField = value;
                    this.RaisePropertyChanged("TotalJobs");
                }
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


#pragma warning disable 1591

namespace PrepareFilesForProcessing.ServiceReference1 {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class FileConverterProService2Client : System.ServiceModel.ClientBase<PrepareFilesForProcessing.ServiceReference1.IFileConverterProService2>, PrepareFilesForProcessing.ServiceReference1.IFileConverterProService2 {
        
        public FileConverterProService2Client() {
        }
        
        public FileConverterProService2Client(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public FileConverterProService2Client(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public FileConverterProService2Client(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public FileConverterProService2Client(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobResult UploadJob(string ext, byte[] data) {
            return base.Channel.UploadJob(ext, data);
        }
        
        public string Auth(string userName, string password) {
            return base.Channel.Auth(userName, password);
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobResult UploadJobEx(string ext, string settingsName, int maxPage, byte[] data) {
            return base.Channel.UploadJobEx(ext, settingsName, maxPage, data);
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobResult UploadJobEx2(string ext, string settingsName, int maxPage, string outExts, byte[] data) {
            return base.Channel.UploadJobEx2(ext, settingsName, maxPage, outExts, data);
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobResult UploadJobEx3(string ext, string settingsName, int maxPage, string outExts, string label, byte[] data) {
            return base.Channel.UploadJobEx3(ext, settingsName, maxPage, outExts, label, data);
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobResult UploadJobEx4(string ext, string settingsName, int maxPage, string outExts, string label, byte[] data) {
            return base.Channel.UploadJobEx4(ext, settingsName, maxPage, outExts, label, data);
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobResult UploadJobEx5(string ext, string settingsName, int maxPage, string outExts, string label, int priority, byte[] data) {
            return base.Channel.UploadJobEx5(ext, settingsName, maxPage, outExts, label, priority, data);
        }
        
        public int GetNrOfPages(string jobID) {
            return base.Channel.GetNrOfPages(jobID);
        }
        
        public int GetStatus(string jobID) {
            return base.Channel.GetStatus(jobID);
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobResult GetJob(string jobID) {
            return base.Channel.GetJob(jobID);
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobResult[] GetOwnJobs(int status) {
            return base.Channel.GetOwnJobs(status);
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobResult[] GetAllJobs(int status) {
            return base.Channel.GetAllJobs(status);
        }
        
        public int GetResultCount(string jobID) {
            return base.Channel.GetResultCount(jobID);
        }
        
        public string GetResultExt(string jobID, int index) {
            return base.Channel.GetResultExt(jobID, index);
        }
        
        public string GetResultMimeType(string jobID, int index) {
            return base.Channel.GetResultMimeType(jobID, index);
        }
        
        public byte[] DownloadResult(string jobID, int index, bool removeFile) {
            return base.Channel.DownloadResult(jobID, index, removeFile);
        }
        
        public void RemoveJob(string jobID) {
            base.Channel.RemoveJob(jobID);
        }
        
        public PrepareFilesForProcessing.ServiceReference1.EngineSettings[] GetSettingsCollection() {
            return base.Channel.GetSettingsCollection();
        }
        
        public PrepareFilesForProcessing.ServiceReference1.EngineSettings2[] GetSettingsCollection2() {
            return base.Channel.GetSettingsCollection2();
        }
        
        public int GetAvailablePages() {
            return base.Channel.GetAvailablePages();
        }
        
        public int GetNrOfPagesInQueue() {
            return base.Channel.GetNrOfPagesInQueue();
        }
        
        public int GetNrOfDocumentsInQueue() {
            return base.Channel.GetNrOfDocumentsInQueue();
        }
        
        public int GetAvgSecPerPage() {
            return base.Channel.GetAvgSecPerPage();
        }
        
        public string CancelJob(string jobID) {
            return base.Channel.CancelJob(jobID);
        }
        
        public string GetServerVersion() {
            return base.Channel.GetServerVersion();
        }
        
        public int GetServerHash() {
            return base.Channel.GetServerHash();
        }
        
        public int DeleteAllJobs() {
            return base.Channel.DeleteAllJobs();
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobEnum EnumJobs(PrepareFilesForProcessing.ServiceReference1.JobEnumFilter filter) {
            return base.Channel.EnumJobs(filter);
        }
        
        public PrepareFilesForProcessing.ServiceReference1.JobResult[] EnumJobsGetPage(int enumID, int pageIndex) {
            return base.Channel.EnumJobsGetPage(enumID, pageIndex);
        }
        
        public int DeleteJobs(int days) {
            return base.Channel.DeleteJobs(days);
        }
    }
}
#pragma warning restore 1591
