namespace PrepareFilesForProcessing.ServiceReference1 {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EngineSettings", Namespace="http://schemas.datacontract.org/2004/07/FileConverter.Core.Pro.WCF")]
    [System.SerializableAttribute()]
    public partial class EngineSettings : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool AddPlaceholderContainerOnlyField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] AdditionalOutputField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string AnyDwgPathField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool AutoPlaceholderField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int BWImageCompressionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ColorImageCompressionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool ConvertToPDFAField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool CreateErrorReportField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DescriptionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool DownloadPdfFormsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool DwgDisableAutoSizeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool DwgDisableBookmarkField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool DwgDisableFillTiffField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool DwgDisableOutImageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DwgLineScaleField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DwgLineWidthField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DwgOutAreaField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DwgOutLayoutField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DwgPageHeightField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DwgPageMarginField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DwgPageWidthField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DwgPdfColorField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int DwgQualityField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string EmailBodyFormatField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmailConvertAttsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmailConvertInternetHeadersField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmailConvertMSG2EMLField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmailDoNotAddPlaceholderForNotConvertibleField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmailDoNotEmbedAttachmentsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmailEmbedAllAttachmentsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmailEmbedBodyOnlyField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmailEmbedCompleteMSGField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmailEmbedOnlyNotConvertibleAttachmentsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmbedAsZipField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmbedMsgBodyAttField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool EmbedSrcField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string EngineNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool ExcelAutoSizeColumnsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool ExcelShowHiddenColumnsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool ForceDirectConversionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int HTMLEngineField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float HtmlMarginsBottomField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float HtmlMarginsLeftField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float HtmlMarginsRightField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float HtmlMarginsTopField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float HtmlPageHeightField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float HtmlPageWidthField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IgnoreEmailAttachmentsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] InputFormatsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] InputFormatsMTField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LocaleField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string OCREngineNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string OCREngineSettingsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] OutputFormatsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] OutputFormatsMTField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PESXMLField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PMTXEmbedTypeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int PdfALevelField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PdfFormsFolderField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PlaceholderPathField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PlainTextEncodingField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool ProcessZugferdField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool ScaleHtmlField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SettingsNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int SortOrderField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool UseExcelField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool UseOCRField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool UsePdfBinField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool UsePlaceholderField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool UsePowerPointField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool UseWordField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool WordConvertMarkupsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string XmlFontFamilyField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float XmlFontSizeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float XmlMarginsBottomField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float XmlMarginsLeftField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float XmlMarginsRightField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float XmlMarginsTopField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float XmlPageHeightField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float XmlPageWidthField;
        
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
        public bool AddPlaceholderContainerOnly {
            get {
                return this.AddPlaceholderContainerOnlyField;
            }
            set {
                if ((this.AddPlaceholderContainerOnlyField.Equals(value) != true)) {
                    this.AddPlaceholderContainerOnlyField = value;
                    this.RaisePropertyChanged("AddPlaceholderContainerOnly");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] AdditionalOutput {
            get {
                return this.AdditionalOutputField;
            }
            set {
                if ((object.ReferenceEquals(this.AdditionalOutputField, value) != true)) {
                    this.AdditionalOutputField = value;
                    this.RaisePropertyChanged("AdditionalOutput");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AnyDwgPath {
            get {
                return this.AnyDwgPathField;
            }
            set {
                if ((object.ReferenceEquals(this.AnyDwgPathField, value) != true)) {
                    this.AnyDwgPathField = value;
                    this.RaisePropertyChanged("AnyDwgPath");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool AutoPlaceholder {
            get {
                return this.AutoPlaceholderField;
            }
            set {
                if ((this.AutoPlaceholderField.Equals(value) != true)) {
                    this.AutoPlaceholderField = value;
                    this.RaisePropertyChanged("AutoPlaceholder");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int BWImageCompression {
            get {
                return this.BWImageCompressionField;
            }
            set {
                if ((this.BWImageCompressionField.Equals(value) != true)) {
                    this.BWImageCompressionField = value;
                    this.RaisePropertyChanged("BWImageCompression");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ColorImageCompression {
            get {
                return this.ColorImageCompressionField;
            }
            set {
                if ((this.ColorImageCompressionField.Equals(value) != true)) {
                    this.ColorImageCompressionField = value;
                    this.RaisePropertyChanged("ColorImageCompression");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ConvertToPDFA {
            get {
                return this.ConvertToPDFAField;
            }
            set {
                if ((this.ConvertToPDFAField.Equals(value) != true)) {
                    this.ConvertToPDFAField = value;
                    this.RaisePropertyChanged("ConvertToPDFA");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool CreateErrorReport {
            get {
                return this.CreateErrorReportField;
            }
            set {
                if ((this.CreateErrorReportField.Equals(value) != true)) {
                    this.CreateErrorReportField = value;
                    this.RaisePropertyChanged("CreateErrorReport");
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
        public bool DownloadPdfForms {
            get {
                return this.DownloadPdfFormsField;
            }
            set {
                if ((this.DownloadPdfFormsField.Equals(value) != true)) {
                    this.DownloadPdfFormsField = value;
                    this.RaisePropertyChanged("DownloadPdfForms");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool DwgDisableAutoSize {
            get {
                return this.DwgDisableAutoSizeField;
            }
            set {
                if ((this.DwgDisableAutoSizeField.Equals(value) != true)) {
                    this.DwgDisableAutoSizeField = value;
                    this.RaisePropertyChanged("DwgDisableAutoSize");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool DwgDisableBookmark {
            get {
                return this.DwgDisableBookmarkField;
            }
            set {
                if ((this.DwgDisableBookmarkField.Equals(value) != true)) {
                    this.DwgDisableBookmarkField = value;
                    this.RaisePropertyChanged("DwgDisableBookmark");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool DwgDisableFillTiff {
            get {
                return this.DwgDisableFillTiffField;
            }
            set {
                if ((this.DwgDisableFillTiffField.Equals(value) != true)) {
                    this.DwgDisableFillTiffField = value;
                    this.RaisePropertyChanged("DwgDisableFillTiff");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool DwgDisableOutImage {
            get {
                return this.DwgDisableOutImageField;
            }
            set {
                if ((this.DwgDisableOutImageField.Equals(value) != true)) {
                    this.DwgDisableOutImageField = value;
                    this.RaisePropertyChanged("DwgDisableOutImage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DwgLineScale {
            get {
                return this.DwgLineScaleField;
            }
            set {
                if ((this.DwgLineScaleField.Equals(value) != true)) {
                    this.DwgLineScaleField = value;
                    this.RaisePropertyChanged("DwgLineScale");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DwgLineWidth {
            get {
                return this.DwgLineWidthField;
            }
            set {
                if ((this.DwgLineWidthField.Equals(value) != true)) {
                    this.DwgLineWidthField = value;
                    this.RaisePropertyChanged("DwgLineWidth");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DwgOutArea {
            get {
                return this.DwgOutAreaField;
            }
            set {
                if ((this.DwgOutAreaField.Equals(value) != true)) {
                    this.DwgOutAreaField = value;
                    this.RaisePropertyChanged("DwgOutArea");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DwgOutLayout {
            get {
                return this.DwgOutLayoutField;
            }
            set {
                if ((this.DwgOutLayoutField.Equals(value) != true)) {
                    this.DwgOutLayoutField = value;
                    this.RaisePropertyChanged("DwgOutLayout");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DwgPageHeight {
            get {
                return this.DwgPageHeightField;
            }
            set {
                if ((this.DwgPageHeightField.Equals(value) != true)) {
                    this.DwgPageHeightField = value;
                    this.RaisePropertyChanged("DwgPageHeight");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DwgPageMargin {
            get {
                return this.DwgPageMarginField;
            }
            set {
                if ((this.DwgPageMarginField.Equals(value) != true)) {
                    this.DwgPageMarginField = value;
                    this.RaisePropertyChanged("DwgPageMargin");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DwgPageWidth {
            get {
                return this.DwgPageWidthField;
            }
            set {
                if ((this.DwgPageWidthField.Equals(value) != true)) {
                    this.DwgPageWidthField = value;
                    this.RaisePropertyChanged("DwgPageWidth");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DwgPdfColor {
            get {
                return this.DwgPdfColorField;
            }
            set {
                if ((this.DwgPdfColorField.Equals(value) != true)) {
                    this.DwgPdfColorField = value;
                    this.RaisePropertyChanged("DwgPdfColor");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DwgQuality {
            get {
                return this.DwgQualityField;
            }
            set {
                if ((this.DwgQualityField.Equals(value) != true)) {
                    this.DwgQualityField = value;
                    this.RaisePropertyChanged("DwgQuality");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EmailBodyFormat {
            get {
                return this.EmailBodyFormatField;
            }
            set {
                if ((object.ReferenceEquals(this.EmailBodyFormatField, value) != true)) {
                    this.EmailBodyFormatField = value;
                    this.RaisePropertyChanged("EmailBodyFormat");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmailConvertAtts {
            get {
                return this.EmailConvertAttsField;
            }
            set {
                if ((this.EmailConvertAttsField.Equals(value) != true)) {
                    this.EmailConvertAttsField = value;
                    this.RaisePropertyChanged("EmailConvertAtts");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmailConvertInternetHeaders {
            get {
                return this.EmailConvertInternetHeadersField;
            }
            set {
                if ((this.EmailConvertInternetHeadersField.Equals(value) != true)) {
                    this.EmailConvertInternetHeadersField = value;
                    this.RaisePropertyChanged("EmailConvertInternetHeaders");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmailConvertMSG2EML {
            get {
                return this.EmailConvertMSG2EMLField;
            }
            set {
                if ((this.EmailConvertMSG2EMLField.Equals(value) != true)) {
                    this.EmailConvertMSG2EMLField = value;
                    this.RaisePropertyChanged("EmailConvertMSG2EML");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmailDoNotAddPlaceholderForNotConvertible {
            get {
                return this.EmailDoNotAddPlaceholderForNotConvertibleField;
            }
            set {
                if ((this.EmailDoNotAddPlaceholderForNotConvertibleField.Equals(value) != true)) {
                    this.EmailDoNotAddPlaceholderForNotConvertibleField = value;
                    this.RaisePropertyChanged("EmailDoNotAddPlaceholderForNotConvertible");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmailDoNotEmbedAttachments {
            get {
                return this.EmailDoNotEmbedAttachmentsField;
            }
            set {
                if ((this.EmailDoNotEmbedAttachmentsField.Equals(value) != true)) {
                    this.EmailDoNotEmbedAttachmentsField = value;
                    this.RaisePropertyChanged("EmailDoNotEmbedAttachments");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmailEmbedAllAttachments {
            get {
                return this.EmailEmbedAllAttachmentsField;
            }
            set {
                if ((this.EmailEmbedAllAttachmentsField.Equals(value) != true)) {
                    this.EmailEmbedAllAttachmentsField = value;
                    this.RaisePropertyChanged("EmailEmbedAllAttachments");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmailEmbedBodyOnly {
            get {
                return this.EmailEmbedBodyOnlyField;
            }
            set {
                if ((this.EmailEmbedBodyOnlyField.Equals(value) != true)) {
                    this.EmailEmbedBodyOnlyField = value;
                    this.RaisePropertyChanged("EmailEmbedBodyOnly");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmailEmbedCompleteMSG {
            get {
                return this.EmailEmbedCompleteMSGField;
            }
            set {
                if ((this.EmailEmbedCompleteMSGField.Equals(value) != true)) {
                    this.EmailEmbedCompleteMSGField = value;
                    this.RaisePropertyChanged("EmailEmbedCompleteMSG");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmailEmbedOnlyNotConvertibleAttachments {
            get {
                return this.EmailEmbedOnlyNotConvertibleAttachmentsField;
            }
            set {
                if ((this.EmailEmbedOnlyNotConvertibleAttachmentsField.Equals(value) != true)) {
                    this.EmailEmbedOnlyNotConvertibleAttachmentsField = value;
                    this.RaisePropertyChanged("EmailEmbedOnlyNotConvertibleAttachments");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmbedAsZip {
            get {
                return this.EmbedAsZipField;
            }
            set {
                if ((this.EmbedAsZipField.Equals(value) != true)) {
                    this.EmbedAsZipField = value;
                    this.RaisePropertyChanged("EmbedAsZip");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmbedMsgBodyAtt {
            get {
                return this.EmbedMsgBodyAttField;
            }
            set {
                if ((this.EmbedMsgBodyAttField.Equals(value) != true)) {
                    this.EmbedMsgBodyAttField = value;
                    this.RaisePropertyChanged("EmbedMsgBodyAtt");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmbedSrc {
            get {
                return this.EmbedSrcField;
            }
            set {
                if ((this.EmbedSrcField.Equals(value) != true)) {
                    this.EmbedSrcField = value;
                    this.RaisePropertyChanged("EmbedSrc");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EngineName {
            get {
                return this.EngineNameField;
            }
            set {
                if ((object.ReferenceEquals(this.EngineNameField, value) != true)) {
                    this.EngineNameField = value;
                    this.RaisePropertyChanged("EngineName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ExcelAutoSizeColumns {
            get {
                return this.ExcelAutoSizeColumnsField;
            }
            set {
                if ((this.ExcelAutoSizeColumnsField.Equals(value) != true)) {
                    this.ExcelAutoSizeColumnsField = value;
                    this.RaisePropertyChanged("ExcelAutoSizeColumns");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ExcelShowHiddenColumns {
            get {
                return this.ExcelShowHiddenColumnsField;
            }
            set {
                if ((this.ExcelShowHiddenColumnsField.Equals(value) != true)) {
                    this.ExcelShowHiddenColumnsField = value;
                    this.RaisePropertyChanged("ExcelShowHiddenColumns");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ForceDirectConversion {
            get {
                return this.ForceDirectConversionField;
            }
            set {
                if ((this.ForceDirectConversionField.Equals(value) != true)) {
                    this.ForceDirectConversionField = value;
                    this.RaisePropertyChanged("ForceDirectConversion");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int HTMLEngine {
            get {
                return this.HTMLEngineField;
            }
            set {
                if ((this.HTMLEngineField.Equals(value) != true)) {
                    this.HTMLEngineField = value;
                    this.RaisePropertyChanged("HTMLEngine");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float HtmlMarginsBottom {
            get {
                return this.HtmlMarginsBottomField;
            }
            set {
                if ((this.HtmlMarginsBottomField.Equals(value) != true)) {
                    this.HtmlMarginsBottomField = value;
                    this.RaisePropertyChanged("HtmlMarginsBottom");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float HtmlMarginsLeft {
            get {
                return this.HtmlMarginsLeftField;
            }
            set {
                if ((this.HtmlMarginsLeftField.Equals(value) != true)) {
                    this.HtmlMarginsLeftField = value;
                    this.RaisePropertyChanged("HtmlMarginsLeft");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float HtmlMarginsRight {
            get {
                return this.HtmlMarginsRightField;
            }
            set {
                if ((this.HtmlMarginsRightField.Equals(value) != true)) {
                    this.HtmlMarginsRightField = value;
                    this.RaisePropertyChanged("HtmlMarginsRight");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float HtmlMarginsTop {
            get {
                return this.HtmlMarginsTopField;
            }
            set {
                if ((this.HtmlMarginsTopField.Equals(value) != true)) {
                    this.HtmlMarginsTopField = value;
                    this.RaisePropertyChanged("HtmlMarginsTop");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float HtmlPageHeight {
            get {
                return this.HtmlPageHeightField;
            }
            set {
                if ((this.HtmlPageHeightField.Equals(value) != true)) {
                    this.HtmlPageHeightField = value;
                    this.RaisePropertyChanged("HtmlPageHeight");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float HtmlPageWidth {
            get {
                return this.HtmlPageWidthField;
            }
            set {
                if ((this.HtmlPageWidthField.Equals(value) != true)) {
                    this.HtmlPageWidthField = value;
                    this.RaisePropertyChanged("HtmlPageWidth");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IgnoreEmailAttachments {
            get {
                return this.IgnoreEmailAttachmentsField;
            }
            set {
                if ((this.IgnoreEmailAttachmentsField.Equals(value) != true)) {
                    this.IgnoreEmailAttachmentsField = value;
                    this.RaisePropertyChanged("IgnoreEmailAttachments");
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
        public string Locale {
            get {
                return this.LocaleField;
            }
            set {
                if ((object.ReferenceEquals(this.LocaleField, value) != true)) {
                    this.LocaleField = value;
                    this.RaisePropertyChanged("Locale");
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
        public string OCREngineSettings {
            get {
                return this.OCREngineSettingsField;
            }
            set {
                if ((object.ReferenceEquals(this.OCREngineSettingsField, value) != true)) {
                    this.OCREngineSettingsField = value;
                    this.RaisePropertyChanged("OCREngineSettings");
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
        public string PESXML {
            get {
                return this.PESXMLField;
            }
            set {
                if ((object.ReferenceEquals(this.PESXMLField, value) != true)) {
                    this.PESXMLField = value;
                    this.RaisePropertyChanged("PESXML");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PMTXEmbedType {
            get {
                return this.PMTXEmbedTypeField;
            }
            set {
                if ((this.PMTXEmbedTypeField.Equals(value) != true)) {
                    this.PMTXEmbedTypeField = value;
                    this.RaisePropertyChanged("PMTXEmbedType");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PdfALevel {
            get {
                return this.PdfALevelField;
            }
            set {
                if ((this.PdfALevelField.Equals(value) != true)) {
                    this.PdfALevelField = value;
                    this.RaisePropertyChanged("PdfALevel");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PdfFormsFolder {
            get {
                return this.PdfFormsFolderField;
            }
            set {
                if ((object.ReferenceEquals(this.PdfFormsFolderField, value) != true)) {
                    this.PdfFormsFolderField = value;
                    this.RaisePropertyChanged("PdfFormsFolder");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PlaceholderPath {
            get {
                return this.PlaceholderPathField;
            }
            set {
                if ((object.ReferenceEquals(this.PlaceholderPathField, value) != true)) {
                    this.PlaceholderPathField = value;
                    this.RaisePropertyChanged("PlaceholderPath");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PlainTextEncoding {
            get {
                return this.PlainTextEncodingField;
            }
            set {
                if ((object.ReferenceEquals(this.PlainTextEncodingField, value) != true)) {
                    this.PlainTextEncodingField = value;
                    this.RaisePropertyChanged("PlainTextEncoding");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ProcessZugferd {
            get {
                return this.ProcessZugferdField;
            }
            set {
                if ((this.ProcessZugferdField.Equals(value) != true)) {
                    this.ProcessZugferdField = value;
                    this.RaisePropertyChanged("ProcessZugferd");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ScaleHtml {
            get {
                return this.ScaleHtmlField;
            }
            set {
                if ((this.ScaleHtmlField.Equals(value) != true)) {
                    this.ScaleHtmlField = value;
                    this.RaisePropertyChanged("ScaleHtml");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SettingsName {
            get {
                return this.SettingsNameField;
            }
            set {
                if ((object.ReferenceEquals(this.SettingsNameField, value) != true)) {
                    this.SettingsNameField = value;
                    this.RaisePropertyChanged("SettingsName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int SortOrder {
            get {
                return this.SortOrderField;
            }
            set {
                if ((this.SortOrderField.Equals(value) != true)) {
                    this.SortOrderField = value;
                    this.RaisePropertyChanged("SortOrder");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UseExcel {
            get {
                return this.UseExcelField;
            }
            set {
                if ((this.UseExcelField.Equals(value) != true)) {
                    this.UseExcelField = value;
                    this.RaisePropertyChanged("UseExcel");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UseOCR {
            get {
                return this.UseOCRField;
            }
            set {
                if ((this.UseOCRField.Equals(value) != true)) {
                    this.UseOCRField = value;
                    this.RaisePropertyChanged("UseOCR");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UsePdfBin {
            get {
                return this.UsePdfBinField;
            }
            set {
                if ((this.UsePdfBinField.Equals(value) != true)) {
                    this.UsePdfBinField = value;
                    this.RaisePropertyChanged("UsePdfBin");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UsePlaceholder {
            get {
                return this.UsePlaceholderField;
            }
            set {
                if ((this.UsePlaceholderField.Equals(value) != true)) {
                    this.UsePlaceholderField = value;
                    this.RaisePropertyChanged("UsePlaceholder");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UsePowerPoint {
            get {
                return this.UsePowerPointField;
            }
            set {
                if ((this.UsePowerPointField.Equals(value) != true)) {
                    this.UsePowerPointField = value;
                    this.RaisePropertyChanged("UsePowerPoint");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UseWord {
            get {
                return this.UseWordField;
            }
            set {
                if ((this.UseWordField.Equals(value) != true)) {
                    this.UseWordField = value;
                    this.RaisePropertyChanged("UseWord");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool WordConvertMarkups {
            get {
                return this.WordConvertMarkupsField;
            }
            set {
                if ((this.WordConvertMarkupsField.Equals(value) != true)) {
                    this.WordConvertMarkupsField = value;
                    this.RaisePropertyChanged("WordConvertMarkups");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string XmlFontFamily {
            get {
                return this.XmlFontFamilyField;
            }
            set {
                if ((object.ReferenceEquals(this.XmlFontFamilyField, value) != true)) {
                    this.XmlFontFamilyField = value;
                    this.RaisePropertyChanged("XmlFontFamily");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float XmlFontSize {
            get {
                return this.XmlFontSizeField;
            }
            set {
                if ((this.XmlFontSizeField.Equals(value) != true)) {
                    this.XmlFontSizeField = value;
                    this.RaisePropertyChanged("XmlFontSize");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float XmlMarginsBottom {
            get {
                return this.XmlMarginsBottomField;
            }
            set {
                if ((this.XmlMarginsBottomField.Equals(value) != true)) {
                    this.XmlMarginsBottomField = value;
                    this.RaisePropertyChanged("XmlMarginsBottom");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float XmlMarginsLeft {
            get {
                return this.XmlMarginsLeftField;
            }
            set {
                if ((this.XmlMarginsLeftField.Equals(value) != true)) {
                    this.XmlMarginsLeftField = value;
                    this.RaisePropertyChanged("XmlMarginsLeft");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float XmlMarginsRight {
            get {
                return this.XmlMarginsRightField;
            }
            set {
                if ((this.XmlMarginsRightField.Equals(value) != true)) {
                    this.XmlMarginsRightField = value;
                    this.RaisePropertyChanged("XmlMarginsRight");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float XmlMarginsTop {
            get {
                return this.XmlMarginsTopField;
            }
            set {
                if ((this.XmlMarginsTopField.Equals(value) != true)) {
                    this.XmlMarginsTopField = value;
                    this.RaisePropertyChanged("XmlMarginsTop");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float XmlPageHeight {
            get {
                return this.XmlPageHeightField;
            }
            set {
                if ((this.XmlPageHeightField.Equals(value) != true)) {
                    this.XmlPageHeightField = value;
                    this.RaisePropertyChanged("XmlPageHeight");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public float XmlPageWidth {
            get {
                return this.XmlPageWidthField;
            }
            set {
                if ((this.XmlPageWidthField.Equals(value) != true)) {
                    this.XmlPageWidthField = value;
                    this.RaisePropertyChanged("XmlPageWidth");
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
