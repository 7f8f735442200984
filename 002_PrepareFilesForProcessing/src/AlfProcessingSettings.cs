/*
 * Holds the settings for batch processing, PDF and MSG archiving, logging and the current user,
 * and moves them to and from the attributes of one XML element. Each setting is a private field
 * with a default value and a pass-through property, so callers can read and change it directly.
 * GetSettingsFromXml fills fields only from attributes that exist, and SaveSettingsToXml writes
 * every field back as an attribute. Because booleans and integers are saved with ToString, a load
 * after a save parses them again. Three folder settings pass through Utils.FolderPathFromVariables
 * on load only, so the text saved later is that result and not the text first read.
 */
using System;
using System.Linq;
using System.Xml;

namespace PrepareFilesForProcessing
{
    public class AlfProcessingSettings
    {
        /// <summary>
        /// Every string setting starts as an empty string rather than null. When its attribute is
        /// absent, the load leaves it empty, and the save writes it as an empty attribute.
        /// </summary>
        private string exportOption = "";
        private string exportExtension = "";
        private string batchProcessingFolder = "";
        private string errorFolder = "";
        private string selectedTemplate = "";

        private string rootArchiveFolderPDF = "";
        private string destinationPathFolderPDF = "";
        private string destinationPathFilenamePDF = "";
        /// <summary>
        /// Starts at 1 until a CounterPDF attribute overrides it. The save writes the current value
        /// back, so any change a caller makes through the property carries into the next load.
        /// </summary>
        private int counterPDF = 1;
        private string templatePDF = "";

        private string rootArchiveFolderMSG = "";
        private string destinationPathFolderMSG = "";
        private string destinationPathFilenameMSG = "";
        /// <summary>
        /// Same default and round trip as counterPDF, kept separately for the MSG settings.
        /// </summary>
        private int counterMSG = 1;
        private string templateMSG = "";

        /// <summary>
        /// Defaults to true, so a file without a CreateLog attribute leaves logging switched on.
        /// </summary>
        private bool createLog = true;
        private string destinationLogFolder = "";
        private string destinationLogFilename = "";

        private string currentUser = "";
        private string currentFromAddress = "";

        /// <summary>
        /// The backing field is declared further down and has no initializer, so this setting is
        /// false until the XML or a caller sets it.
        /// </summary>
        public bool CreateAlfrescoBatch
        {
            get { return createAlfrescoBatch; }
            set { createAlfrescoBatch = value; }
        }

        public string ExportOption
        {
            get { return exportOption; }
            set { exportOption = value; }
        }

        public string ExportExtension
        {
            get { return exportExtension; }
            set { exportExtension = value; }
        }
        public string BatchProcessingFolder
        {
            get { return batchProcessingFolder; }
            set { batchProcessingFolder = value; }
        }
        public string ErrorFolder
        {
            get { return errorFolder; }
            set { errorFolder = value; }
        }
        public string SelectedTemplate
        {
            get { return selectedTemplate; }
            set { selectedTemplate = value; }
        }

        public string RootArchiveFolderPDF
        {
            get { return rootArchiveFolderPDF; }
            set { rootArchiveFolderPDF = value; }
        }
        public string DestinationPathFolderPDF
        {
            get { return destinationPathFolderPDF; }
            set { destinationPathFolderPDF = value; }
        }
        public string DestinationPathFilenamePDF
        {
            get { return destinationPathFilenamePDF; }
            set { destinationPathFilenamePDF = value; }
        }
        public int CounterPDF
        {
            get { return counterPDF; }
            set { counterPDF = value; }
        }
        public string TemplatePDF
        {
            get { return templatePDF; }
            set { templatePDF = value; }
        }

        public string RootArchiveFolderMSG
        {
            get { return rootArchiveFolderMSG; }
            set { rootArchiveFolderMSG = value; }
        }
        public string DestinationPathFolderMSG
        {
            get { return destinationPathFolderMSG; }
            set { destinationPathFolderMSG = value; }
        }
        public string DestinationPathFilenameMSG
        {
            get { return destinationPathFilenameMSG; }
            set { destinationPathFilenameMSG = value; }
        }
        public int CounterMSG
        {
            get { return counterMSG; }
            set { counterMSG = value; }
        }
        public string TemplateMSG
        {
            get { return templateMSG; }
            set { templateMSG = value; }
        }

        public bool CreateLog
        {
            get { return createLog; }
            set { createLog = value; }
        }
        public string DestinationLogFolder
        {
            get { return destinationLogFolder; }
            set { destinationLogFolder = value; }
        }
        public string DestinationLogFilename
        {
            get { return destinationLogFilename; }
            set { destinationLogFilename = value; }
        }

        public string CurrentUser
        {
            get { return currentUser; }
            set { currentUser = value; }
        }
        public string CurrentFromAddress
        {
            get { return currentFromAddress; }
            set { currentFromAddress = value; }
        }

        private bool createAlfrescoBatch;

        /// <summary>
        /// Leaves every field at its declared default. GetSettingsFromXml is expected to be called
        /// next and overwrites only the settings whose attributes it finds.
        /// </summary>
        public AlfProcessingSettings()
        {
            
        }

        /// <summary>
        /// Reads each setting only when its attribute is present, so missing attributes keep their
        /// current value. A value that does not parse ends reading with its exception. Returns this
        /// so the call can be chained onto the constructor.
        /// </summary>
        public AlfProcessingSettings GetSettingsFromXml(XmlElement configSettings)
        {
            try
            {
                if (configSettings.HasAttribute("CreateAlfrescoBatch"))
                {
                    // Convert.ToBoolean accepts "True" or "False" in any letter case, with
                    // surrounding whitespace. Text such as "yes" or "1" throws FormatException,
                    // which the catch below rethrows.
                    createAlfrescoBatch = Convert.ToBoolean(configSettings.Attributes["CreateAlfrescoBatch"].Value.ToString());
                }

                if (configSettings.HasAttribute("ExportOption"))
                {
                    // Plain text settings are copied as written, with no check against any list of
                    // allowed values.
                    exportOption = configSettings.Attributes["ExportOption"].Value;
                }
                if (configSettings.HasAttribute("ExportExtension"))
                {
                    exportExtension = configSettings.Attributes["ExportExtension"].Value;
                }
                if (configSettings.HasAttribute("BatchProcessingFolder"))
                {
                    // Stores the result of Utils.FolderPathFromVariables, not the raw attribute.
                    // SaveSettingsToXml later writes that stored result, and a following load
                    // passes it through the same call again.
                    batchProcessingFolder = Utils.FolderPathFromVariables(configSettings.Attributes["BatchProcessingFolder"].Value.ToString());
                }
                if (configSettings.HasAttribute("ErrorFolder"))
                {
                    // Goes through the same conversion as BatchProcessingFolder, with the same
                    // effect on what gets saved.
                    errorFolder = Utils.FolderPathFromVariables(configSettings.Attributes["ErrorFolder"].Value.ToString());
                }
                if (configSettings.HasAttribute("SelectedTemplate"))
                {
                    selectedTemplate = configSettings.Attributes["SelectedTemplate"].Value;
                }

                if (configSettings.HasAttribute("RootArchiveFolderPDF"))
                {
                    // Unlike the batch and error folders, the PDF and MSG paths are stored exactly
                    // as written in the attribute.
                    rootArchiveFolderPDF = configSettings.Attributes["RootArchiveFolderPDF"].Value.ToString();
                }
                if (configSettings.HasAttribute("DestinationPathFolderPDF"))
                {
                    destinationPathFolderPDF = configSettings.Attributes["DestinationPathFolderPDF"].Value.ToString();
                }
                if (configSettings.HasAttribute("DestinationPathFilenamePDF"))
                {
                    destinationPathFilenamePDF = configSettings.Attributes["DestinationPathFilenamePDF"].Value.ToString();
                }
                if (configSettings.HasAttribute("CounterPDF"))
                {
                    // For example, "12" gives 12. An empty or non-numeric value throws
                    // FormatException, and a value outside the int range such as "3000000000"
                    // throws OverflowException. Settings read before this point keep their new
                    // values.
                    counterPDF = Convert.ToInt32(configSettings.Attributes["CounterPDF"].Value);
                }
                if (configSettings.HasAttribute("TemplatePDF"))
                {
                    templatePDF = configSettings.Attributes["TemplatePDF"].Value;
                }

                if (configSettings.HasAttribute("RootArchiveFolderMSG"))
                {
                    rootArchiveFolderMSG = configSettings.Attributes["RootArchiveFolderMSG"].Value.ToString();
                }
                if (configSettings.HasAttribute("DestinationPathFolderMSG"))
                {
                    destinationPathFolderMSG = configSettings.Attributes["DestinationPathFolderMSG"].Value.ToString();
                }
                if (configSettings.HasAttribute("DestinationPathFilenameMSG"))
                {
                    destinationPathFilenameMSG = configSettings.Attributes["DestinationPathFilenameMSG"].Value.ToString();
                }
                if (configSettings.HasAttribute("CounterMSG"))
                {
                    // Parsed the same way as CounterPDF, with the same exceptions on bad text.
                    counterMSG = Convert.ToInt32(configSettings.Attributes["CounterMSG"].Value);
                }
                if (configSettings.HasAttribute("TemplateMSG"))
                {
                    templateMSG = configSettings.Attributes["TemplateMSG"].Value;
                }

                if (configSettings.HasAttribute("CreateLog"))
                {
                    createLog = Convert.ToBoolean(configSettings.Attributes["CreateLog"].Value);
                }
                if (configSettings.HasAttribute("CreateLog"))
                {
                    createLog = Convert.ToBoolean(configSettings.Attributes["CreateLog"].Value.ToString());
                }
                if (configSettings.HasAttribute("DestinationLogFolder"))
                {
                    // The log folder is converted like the batch and error folders, while the log
                    // file name below is stored unchanged.
                    destinationLogFolder = Utils.FolderPathFromVariables(configSettings.Attributes["DestinationLogFolder"].Value.ToString());
                }
                if (configSettings.HasAttribute("DestinationLogFilename"))
                {
                    destinationLogFilename = configSettings.Attributes["DestinationLogFilename"].Value.ToString();
                }
                if (configSettings.HasAttribute("CurrentUser"))
                {
                    // CurrentUser and CurrentFromAddress come from the XML like every other
                    // setting, so they hold whatever was last saved.
                    currentUser = configSettings.Attributes["CurrentUser"].Value.ToString();
                }
                if (configSettings.HasAttribute("CurrentFromAddress"))
                {
                    currentFromAddress = configSettings.Attributes["CurrentFromAddress"].Value.ToString();
                }
            }
            catch
            {
                // A value that does not parse is the caller's to handle, not a partly read load.
                throw;
            }
            // Returns the same instance, so a caller can write new
            // AlfProcessingSettings().GetSettingsFromXml(element).
            return this;
        }

        /// <summary>
        /// Writes every setting as an attribute of configSettings, whatever its value. The
        /// attributes are created by xd, so configSettings must belong to xd; the framework does
        /// not allow appending an attribute owned by another document. Attributes.Append replaces
        /// an attribute that already has the same name, so saving twice to one element leaves a
        /// single copy of each. Returns the element it was given.
        /// </summary>
        public XmlElement SaveSettingsToXml(XmlDocument xd, XmlElement configSettings)
        {
            try
            {
                XmlAttribute attrCreateAlfrescoBatch = xd.CreateAttribute("CreateAlfrescoBatch");
                // bool.ToString writes "True" or "False", which Convert.ToBoolean in the load
                // accepts.
                attrCreateAlfrescoBatch.Value = this.CreateAlfrescoBatch.ToString();
                configSettings.Attributes.Append(attrCreateAlfrescoBatch);

                // ExportExtension is written before ExportOption, the reverse of the load. The
                // load looks attributes up by name, so their order in the element has no effect.
                XmlAttribute attrExportExtension = xd.CreateAttribute("ExportExtension");
                attrExportExtension.Value = this.ExportExtension.ToString();
                configSettings.Attributes.Append(attrExportExtension);

                XmlAttribute attrExportOption = xd.CreateAttribute("ExportOption");
                attrExportOption.Value = this.ExportOption.ToString();
                configSettings.Attributes.Append(attrExportOption);

                XmlAttribute attrBatchProcessingFolder = xd.CreateAttribute("BatchProcessingFolder");
                // The stored folder is written as is, so it holds the output of
                // Utils.FolderPathFromVariables from the last load, not the text that was
                // originally read.
                attrBatchProcessingFolder.Value = this.BatchProcessingFolder;
                configSettings.Attributes.Append(attrBatchProcessingFolder);

                XmlAttribute attrErrorFolder = xd.CreateAttribute("ErrorFolder");
                attrErrorFolder.Value = this.ErrorFolder;
                configSettings.Attributes.Append(attrErrorFolder);

                XmlAttribute attrSelectedTemplate = xd.CreateAttribute("SelectedTemplate");
                attrSelectedTemplate.Value = this.SelectedTemplate;
                configSettings.Attributes.Append(attrSelectedTemplate);

                XmlAttribute attrRootArchiveFolderPDF = xd.CreateAttribute("RootArchiveFolderPDF");
                attrRootArchiveFolderPDF.Value = this.RootArchiveFolderPDF;
                configSettings.Attributes.Append(attrRootArchiveFolderPDF);

                XmlAttribute attrDestinationPathFolderPDF = xd.CreateAttribute("DestinationPathFolderPDF");
                attrDestinationPathFolderPDF.Value = this.DestinationPathFolderPDF;
                configSettings.Attributes.Append(attrDestinationPathFolderPDF);

                XmlAttribute attrDestinationPathFilenamePDF = xd.CreateAttribute("DestinationPathFilenamePDF");
                attrDestinationPathFilenamePDF.Value = this.DestinationPathFilenamePDF;
                configSettings.Attributes.Append(attrDestinationPathFilenamePDF);

                XmlAttribute attrCounterPDF = xd.CreateAttribute("CounterPDF");
                // For example, a counter of 7 is written as "7", which Convert.ToInt32 reads back
                // as 7.
                attrCounterPDF.Value = this.CounterPDF.ToString();
                configSettings.Attributes.Append(attrCounterPDF);

                XmlAttribute attrTemplatePDF = xd.CreateAttribute("TemplatePDF");
                attrTemplatePDF.Value = this.TemplatePDF;
                configSettings.Attributes.Append(attrTemplatePDF);

                XmlAttribute attrRootArchiveFolderMSG = xd.CreateAttribute("RootArchiveFolderMSG");
                attrRootArchiveFolderMSG.Value = this.RootArchiveFolderMSG;
                configSettings.Attributes.Append(attrRootArchiveFolderMSG);

                XmlAttribute attrDestinationPathFolderMSG = xd.CreateAttribute("DestinationPathFolderMSG");
                attrDestinationPathFolderMSG.Value = this.DestinationPathFolderMSG;
                configSettings.Attributes.Append(attrDestinationPathFolderMSG);

                XmlAttribute attrDestinationPathFilenameMSG = xd.CreateAttribute("DestinationPathFilenameMSG");
                attrDestinationPathFilenameMSG.Value = this.DestinationPathFilenameMSG;
                configSettings.Attributes.Append(attrDestinationPathFilenameMSG);

                XmlAttribute attrCounterMSG = xd.CreateAttribute("CounterMSG");
                attrCounterMSG.Value = this.CounterMSG.ToString();
                configSettings.Attributes.Append(attrCounterMSG);

                XmlAttribute attrTemplateMSG = xd.CreateAttribute("TemplateMSG");
                attrTemplateMSG.Value = this.TemplateMSG;
                configSettings.Attributes.Append(attrTemplateMSG);

                XmlAttribute attrCreateLog = xd.CreateAttribute("CreateLog");
                // Written from the current value, so a default of true is saved explicitly even
                // when the loaded file had no CreateLog attribute.
                attrCreateLog.Value = this.CreateLog.ToString();
                configSettings.Attributes.Append(attrCreateLog);

                XmlAttribute attrDestinationLogFolder = xd.CreateAttribute("DestinationLogFolder");
                attrDestinationLogFolder.Value = this.DestinationLogFolder;
                configSettings.Attributes.Append(attrDestinationLogFolder);

                XmlAttribute attrDestinationLogFilename = xd.CreateAttribute("DestinationLogFilename");
                attrDestinationLogFilename.Value = this.DestinationLogFilename;
                configSettings.Attributes.Append(attrDestinationLogFilename);

                XmlAttribute attrCurrentUser = xd.CreateAttribute("CurrentUser");
                // Reads the field directly rather than through CurrentUser. The property is a
                // plain pass-through, so the value written is the same.
                attrCurrentUser.Value = currentUser.ToString();
                configSettings.Attributes.Append(attrCurrentUser);

                XmlAttribute attrCurrentFromAddress = xd.CreateAttribute("CurrentFromAddress");
                attrCurrentFromAddress.Value = currentFromAddress;
                configSettings.Attributes.Append(attrCurrentFromAddress);
            }
            catch 
            {
            }

            // The element is changed in place, so the returned reference and the argument are the
            // same node. The caller still has to attach it to the document and save the document.
            return configSettings;
        }
    }
}
