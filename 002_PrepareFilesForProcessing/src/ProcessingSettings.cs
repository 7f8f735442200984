/*
 * Keeps one set of options for preparing, archiving and converting items, and reads them from and
 * writes them to the attributes of an XML element. The constructor finds a settings folder, first
 * from an info XML file under the common application data folder and otherwise from the registry,
 * and derives the login profiles folder from it. GetSettingsFromXml then reads the attributes in a
 * fixed order, pulling server credentials from the selected login profile file partway through,
 * and returns the same instance. SaveSettingsToXml writes most options back as attributes on a
 * caller-supplied element, and GetDefaultFolder is a separate helper that returns the root folder
 * of an Outlook folder's store.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using PrepareFilesForProcessing.ServiceReference1;
using PDFMergeCli;

namespace PrepareFilesForProcessing {
  /// <summary>
  /// Each option is a private field behind a plain get/set property, and the field initializers are
  /// the values that hold until GetSettingsFromXml finds the matching attribute or a caller uses
  /// the setter.
  /// </summary>
  public class ProcessingSettings {
    /// <summary>
    /// Filled only from the login profile file by GetLoginSettingsFromXml, never from the
    /// configuration element, and SaveSettingsToXml does not write it.
    /// </summary>
    private string url = "";
    public string URL {
      get { return url; }
      set { url = value; }
    }
    private string username = "";
    public string User {
      get { return username; }
      set { username = value; }
    }
    /// <summary>
    /// Holds whatever Utils.Crypt returns for the stored attribute text, not the raw text, and like
    /// the URL and user it is not written by SaveSettingsToXml.
    /// </summary>
    private string password = "";
    public string Password {
      get { return password; }
      set { password = value; }
    }
    /// <summary>
    /// Stays 5 unless the configuration element carries the priority attribute; SaveSettingsToXml
    /// does not write this value, so a saved element keeps whatever priority attribute it already
    /// had.
    /// </summary>
    private int priority = 5;
    public int Priority {
      get { return priority; }
      set { priority = value; }
    }
    /// <summary>
    /// Stays 10 unless the timeout attribute is present, and like Priority it is read but not
    /// written by SaveSettingsToXml.
    /// </summary>
    private int timeout = 10;
    public int Timeout {
      get { return timeout; }
      set { timeout = value; }
    }
    /// <summary>
    /// Names the login profile file: GetSettingsFromXml looks for this value plus ".xml" in the
    /// login profiles folder. An empty attribute is replaced by the resource default, and the value
    /// is not saved back.
    /// </summary>
    private string selectedLoginProfile = "";
    public string SelectedLoginProfile {
      get { return selectedLoginProfile; }
      set { selectedLoginProfile = value; }
    }
    /// <summary>
    /// An empty attribute is replaced by Properties.Resources.none during loading.
    /// </summary>
    private string selectedGfiProfile = "";
    public string SelectedGfiProfile {
      get { return selectedGfiProfile; }
      set { selectedGfiProfile = value; }
    }
    /// <summary>
    /// Loaded from and saved to the attribute named Description, not one matching the property
    /// name.
    /// </summary>
    private string descriptionGfiProfile = "";
    public string DescriptionGfiProfile {
      get { return descriptionGfiProfile; }
      set { descriptionGfiProfile = value; }
    }
    /// <summary>
    /// The attribute name used for loading and saving differs from the property name, so a rename
    /// must be made in both GetSettingsFromXml and SaveSettingsToXml.
    /// </summary>
    private string conversionProfile = "";
    public string ConversionProfile {
      get { return conversionProfile; }
      set { conversionProfile = value; }
    }
    private bool enableToCreatePDF = false;
    public bool EnableToCreatePDF {
      get { return enableToCreatePDF; }
      set { enableToCreatePDF = value; }
    }
    private string exportExtension = "";
    public string ExportExtension {
      get { return exportExtension; }
      set { exportExtension = value; }
    }
    private string exportOption = "";
    public string ExportOption {
      get { return exportOption; }
      set { exportOption = value; }
    }
    private bool extractAttachments = false;
    public bool ExtractAttachments {
      get { return extractAttachments; }
      set { extractAttachments = value; }
    }
    /// <summary>
    /// Loading passes the attribute through Utils.FolderPathFromVariables, so this holds that
    /// call's result, and SaveSettingsToXml writes the result rather than the text that was read.
    /// </summary>
    private string rootArchiveFolder = "";
    public string RootArchiveFolder {
      get { return rootArchiveFolder; }
      set { rootArchiveFolder = value; }
    }
    /// <summary>
    /// Unlike the other folder options, this one is stored exactly as read, without
    /// Utils.FolderPathFromVariables.
    /// </summary>
    private string destinationPathFolder = "";
    public string DestinationPathFolder {
      get { return destinationPathFolder; }
      set { destinationPathFolder = value; }
    }
    private string messageArchiveFilename = "";
    public string MessageArchiveFilename {
      get { return messageArchiveFilename; }
      set { messageArchiveFilename = value; }
    }
    private string attachmentArchiveFilename = "";
    public string AttachmentArchiveFilename {
      get { return attachmentArchiveFilename; }
      set { attachmentArchiveFilename = value; }
    }
    private string messagePDFConversionFilename = "";
    public string MessagePDFConversionFilename {
      get { return messagePDFConversionFilename; }
      set { messagePDFConversionFilename = value; }
    }
    private string attachmentPDFConversionFilename = "";
    public string AttachmentPDFConversionFilename {
      get { return attachmentPDFConversionFilename; }
      set { attachmentPDFConversionFilename = value; }
    }
    private bool markArchivedItems = false;
    public bool MarkArchivedItems {
      get { return markArchivedItems; }
      set { markArchivedItems = value; }
    }
    private string selectedCategory = "";
    public string SelectedCategory {
      get { return selectedCategory; }
      set { selectedCategory = value; }
    }
    private bool moveToEmailFolder = false;
    public bool MoveToEmailFolder {
      get { return moveToEmailFolder; }
      set { moveToEmailFolder = value; }
    }
    private string archiveEmailFolder = "";
    public string ArchiveEmailFolder {
      get { return archiveEmailFolder; }
      set { archiveEmailFolder = value; }
    }
    private bool deleteArchivedEmails = false;
    public bool DeleteArchivedEmails {
      get { return deleteArchivedEmails; }
      set { deleteArchivedEmails = value; }
    }
    private bool deleteWithConfirmation = false;
    public bool DeleteWithConfirmation {
      get { return deleteWithConfirmation; }
      set { deleteWithConfirmation = value; }
    }
    private bool autocloseStatus = false;
    public bool AutocloseStatus {
      get { return autocloseStatus; }
      set { autocloseStatus = value; }
    }
    /// <summary>
    /// Starts at 1 and is replaced by int.Parse of the attribute, so a non-numeric value makes
    /// GetSettingsFromXml throw at this point.
    /// </summary>
    private int counter = 1;
    public int Counter {
      get { return counter; }
      set { counter = value; }
    }
    private bool exportMetadata = false;
    public bool ExportMetadata {
      get { return exportMetadata; }
      set { exportMetadata = value; }
    }
    private bool createSingleMetadata = false;
    public bool CreateSingleMetadata {
      get { return createSingleMetadata; }
      set { createSingleMetadata = value; }
    }
    /// <summary>
    /// Starts true, so an element without the attribute leaves column headers on.
    /// </summary>
    private bool addColumnHeader = true;
    public bool AddColumnHeader {
      get { return addColumnHeader; }
      set { addColumnHeader = value; }
    }
    private string metadataType = "";
    public string MetadataType {
      get { return metadataType; }
      set { metadataType = value; }
    }
    private string destinationMetadataFolder = "";
    public string DestinationMetadataFolder {
      get { return destinationMetadataFolder; }
      set { destinationMetadataFolder = value; }
    }
    private string destinationMetadataFilename = "";
    public string DestinationMetadataFilename {
      get { return destinationMetadataFilename; }
      set { destinationMetadataFilename = value; }
    }
    private bool makeBackupExcel = false;
    public bool MakeBackupExcel {
      get { return makeBackupExcel; }
      set { makeBackupExcel = value; }
    }
    /// <summary>
    /// The getter hands out the live list, so callers that add to it change this instance.
    /// GetSettingsFromXml appends to the list rather than replacing it, so loading twice into one
    /// instance repeats every entry.
    /// </summary>
    private List<string> metadataVariables = new List<string>();
    public List<string> MetadataVariables {
      get { return metadataVariables; }
      set { metadataVariables = value; }
    }
    /// <summary>
    /// Starts true, so logging stays on unless the attribute says otherwise.
    /// </summary>
    private bool createLog = true;
    public bool CreateLog {
      get { return createLog; }
      set { createLog = value; }
    }
    private string destinationLogFolder = "";
    public string DestinationLogFolder {
      get { return destinationLogFolder; }
      set { destinationLogFolder = value; }
    }
    private string destinationLogFilename = "";
    public string DestinationLogFilename {
      get { return destinationLogFilename; }
      set { destinationLogFilename = value; }
    }
    private bool backgroundProcessing = false;
    public bool BackgroundProcessing {
      get { return backgroundProcessing; }
      set { backgroundProcessing = value; }
    }
    private bool batchAutostart = false;
    public bool BatchAutostart {
      get { return batchAutostart; }
      set { batchAutostart = value; }
    }
    private string backgroundProcessingFolder = "";
    public string BackgroundProcessingFolder {
      get { return backgroundProcessingFolder; }
      set { backgroundProcessingFolder = value; }
    }
    private string errorFolder = "";
    public string ErrorFolder {
      get { return errorFolder; }
      set { errorFolder = value; }
    }
    /// <summary>
    /// Backing field for ProcessExe; the property itself is declared further down.
    /// </summary>
    private string processExe = "";
    private bool useCommandline = false;
    public bool UseCommandline {
      get { return useCommandline; }
      set { useCommandline = value; }
    }
    private bool processFilesImmediately = false;
    public bool ProcessFilesImmediately {
      get { return processFilesImmediately; }
      set { processFilesImmediately = value; }
    }
    private bool sequentialCall = false;
    public bool SequentialCall {
      get { return sequentialCall; }
      set { sequentialCall = value; }
    }
    private bool doNotDeleteTemp = false;
    public bool DoNotDeleteTemp {
      get { return doNotDeleteTemp; }
      set { doNotDeleteTemp = value; }
    }
    /// <summary>
    /// Loading passes the attribute through Utils.FolderPathFromVariables, and saving writes that
    /// result back.
    /// </summary>
    public string ProcessExe {
      get { return processExe; }
      set { processExe = value; }
    }
    /// <summary>
    /// Loaded from and saved to the CommandlineVariables attribute and, like the folder options,
    /// passed through Utils.FolderPathFromVariables when read.
    /// </summary>
    private string commandline = "";
    public string Commandline {
      get { return commandline; }
      set { commandline = value; }
    }
    private string currentUser = "";
    public string CurrentUser {
      get { return currentUser; }
      set { currentUser = value; }
    }
    private string currentFromAddress = "";
    public string CurrentFromAddress {
      get { return currentFromAddress; }
      set { currentFromAddress = value; }
    }
    private string convertMSGFilenameForSentItems = "";
    public string ConvertMSGFilenameForSentItems {
      get { return convertMSGFilenameForSentItems; }
      set { convertMSGFilenameForSentItems = value; }
    }
    private string convertATTFilenameForSentItems = "";
    public string ConvertATTFilenameForSentItems {
      get { return convertATTFilenameForSentItems; }
      set { convertATTFilenameForSentItems = value; }
    }
    /// <summary>
    /// The five Show options all start true, so any of them missing from the element stays on.
    /// </summary>
    private bool showArchive = true;
    public bool ShowArchive {
      get { return showArchive; }
      set { showArchive = value; }
    }
    private bool showConvertPDF = true;
    public bool ShowConvertPDF {
      get { return showConvertPDF; }
      set { showConvertPDF = value; }
    }
    private bool showConvertPDFAndEmail = true;
    public bool ShowConvertPDFAndEmail {
      get { return showConvertPDFAndEmail; }
      set { showConvertPDFAndEmail = value; }
    }
    private bool showMergePDF = true;
    public bool ShowMergePDF {
      get { return showMergePDF; }
      set { showMergePDF = value; }
    }
    private bool showMergePDFAndEmail = true;
    public bool ShowMergePDFAndEmail {
      get { return showMergePDFAndEmail; }
      set { showMergePDFAndEmail = value; }
    }
    /// <summary>
    /// Not assigned anywhere in this class, so it is null until a caller sets it.
    /// </summary>
    public FileConverterProService2Client Client;
    /// <summary>
    /// Subkey under HKEY_LOCAL_MACHINE that the constructor reads only when the folder info file
    /// does not exist.
    /// </summary>
    string registryKey = @"Software\GalviVel\EmailsArchiver";
    /// <summary>
    /// Stays empty under the parameterless constructor, and also when the info file exists but
    /// lacks the RootFolderPath attribute.
    /// </summary>
    string settingsFolderPath = "";
    /// <summary>
    /// Combined with the login profile name in GetSettingsFromXml; when settingsFolderPath is empty
    /// this is just "LoginProfiles", a path relative to the current working directory.
    /// </summary>
    string loginProfilesFolder = "";
    public PMSControl PmsControl {get; set;}
    /// <summary>
    /// Resolves the settings folder once at construction, so a change to the info file or registry
    /// afterwards is not seen by this instance.
    /// </summary>
    public ProcessingSettings(PMSControl pmsControl) {
      PmsControl = pmsControl;
      // CommonApplicationData is usually C:\ProgramData on Windows, which gives
      // C:\ProgramData\EmailArchiver.
      string defaultSettingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\EmailArchiver";
      string folderInfoFilename = "SettingsFolderInfo.xml";
      string folderInfoPath = Path.Combine(defaultSettingsFolder, folderInfoFilename);
      // Both branches swallow every exception. A broken info file or denied access therefore
      // leaves settingsFolderPath at its initial value instead of stopping construction.
      if (File.Exists(folderInfoPath)) {
        try {
          XmlDocument xd = new XmlDocument();
          // A load failure here skips the registry branch completely, because that branch runs
          // only when the file is absent.
          xd.Load(folderInfoPath);
          XmlElement root = xd.DocumentElement;
          // If the file loads but lacks this attribute, the folder stays empty rather than falling
          // back to the default.
          if (root.HasAttribute("RootFolderPath")) {
            settingsFolderPath = root.Attributes["RootFolderPath"].Value;
            if (settingsFolderPath == null) {
              settingsFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\EmailArchiver";
            }
          }
        } catch {}
      } else {
        try {
          // OpenSubKey returns null when the key is absent; the default folder is then taken.
          using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey)) 
          {
            // The default passed to GetValue is used when the key exists but has no
            // SettingsFolderPath value.
            settingsFolderPath = key == null ? defaultSettingsFolder : key.GetValue("SettingsFolderPath", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\EmailArchiver").ToString();
            key?.Close();
          } 
        } catch { }
      }
      // For example, a settings folder of D:\Settings gives D:\Settings\LoginProfiles.
      loginProfilesFolder = Path.Combine(settingsFolderPath, "LoginProfiles");
    }
    /// <summary>
    /// Leaves PmsControl null and the settings folders empty, so any login profile lookup in
    /// GetSettingsFromXml resolves relative to the working directory.
    /// </summary>
    public ProcessingSettings() {
      
    }
    /// <summary>
    /// Copies server, user and password from the root element's attributes into the fields. Each is
    /// changed only when its attribute is present, and every exception is swallowed, so a file that
    /// fails midway keeps the values already copied and leaves the rest untouched.
    /// </summary>
    public void GetLoginSettingsFromXml(string loginProfilePath) {
      try {
        XmlDocument xd = new XmlDocument();
        xd.Load(loginProfilePath);
        XmlElement root = xd.DocumentElement;
        if (root.HasAttribute("FCProServer")) {
          url = root.Attributes["FCProServer"].Value;
          if (url == null) {
            url = "";
          }
        }
        if (root.HasAttribute("FCProUser")) {
          username = root.Attributes["FCProUser"].Value;
          if (username == null) {
            username = "";
          }
        }
        if (root.HasAttribute("FCProPass")) {
          // The stored text goes through Utils.Crypt with a fixed key, and the field receives
          // whatever that call returns.
          password = Utils.Crypt(root.Attributes["FCProPass"].Value, "CRYPT_KEY_PLACEHOLDER");
          if (password == null) {
            password = "";
          }
        }
      } catch {}
    }
    /// <summary>
    /// Reads the options from the given element and returns this same instance for chaining. Only
    /// attributes that are present overwrite the current values; absent ones keep field defaults or
    /// earlier values. The first attribute that fails to parse, for example "yes" for a bool or
    /// "abc" for an int, ends the method with its exception.
    /// </summary>
    public ProcessingSettings GetSettingsFromXml(XmlElement configSettings) {
      try {
        // The login profile name has to be settled before the profile file is read just below,
        // which is why this attribute is handled first.
        if (configSettings.HasAttribute("SelectedLoginProfile")) {
          selectedLoginProfile = configSettings.Attributes["SelectedLoginProfile"].Value;
          // An empty attribute falls back to Properties.Resources.defaultLoginProfile, so the
          // lookup below always uses some name when the attribute is present.
          if (selectedLoginProfile == null || selectedLoginProfile.Length == 0) {
            selectedLoginProfile = Properties.Resources.defaultLoginProfile;
          }
        }
        // For example, a profile named Office under D:\Settings\LoginProfiles gives
        // D:\Settings\LoginProfiles\Office.xml. If the attribute is absent, the current value is
        // used, so a fresh instance looks for a file named ".xml".
        string loginProfilePath = Path.Combine(loginProfilesFolder, selectedLoginProfile + ".xml");
        if (File.Exists(loginProfilePath)) {
          // This runs before the remaining attributes are parsed, so credentials already loaded
          // stay in place even if a later attribute throws.
          GetLoginSettingsFromXml(loginProfilePath);
        }
        if (configSettings.HasAttribute("SelectedGfiProfile")) {
          selectedGfiProfile = configSettings.Attributes["SelectedGfiProfile"].Value;
          if (selectedGfiProfile == null || selectedGfiProfile.Length == 0) {
            selectedGfiProfile = Properties.Resources.none;
          }
        }
        if (configSettings.HasAttribute("Description")) {
          descriptionGfiProfile = configSettings.Attributes["Description"].Value;
          if (descriptionGfiProfile == null || descriptionGfiProfile.Length == 0) {
            descriptionGfiProfile = "";
          }
        }
        if (configSettings.HasAttribute("FCProProfile")) {
          conversionProfile = configSettings.Attributes["FCProProfile"].Value;
          if (conversionProfile == null) {
            conversionProfile = "default";
          }
        }
        if (configSettings.HasAttribute("FCProPriority")) {
          // The reset to 5 comes before parsing, so a bad value such as "abc" leaves 5 in place,
          // not the earlier value, when the exception propagates.
          priority = 5;
          priority = int.Parse(configSettings.Attributes["FCProPriority"].Value);
        }
        if (configSettings.HasAttribute("FCProTimeout")) {
          // Same pattern as priority: on a parse failure the timeout is left at 10 before the
          // exception leaves the method.
          timeout = 10;
          timeout = int.Parse(configSettings.Attributes["FCProTimeout"].Value);
        }
        if (configSettings.HasAttribute("EnableToCreatePDF")) {
          // bool.Parse accepts "True" or "false" in any letter case, with surrounding white space,
          // which matches the text SaveSettingsToXml writes.
          enableToCreatePDF = bool.Parse(configSettings.Attributes["EnableToCreatePDF"].Value.ToString());
        }
        if (configSettings.HasAttribute("ExportOption")) {
          exportOption = configSettings.Attributes["ExportOption"].Value;
        }
        if (configSettings.HasAttribute("ExportExtension")) {
          exportExtension = configSettings.Attributes["ExportExtension"].Value;
        }
        if (configSettings.HasAttribute("ExtractAttachments")) {
          extractAttachments = bool.Parse(configSettings.Attributes["ExtractAttachments"].Value.ToString());
        }
        if (configSettings.HasAttribute("RootArchiveFolder")) {
          // Stores the result of Utils.FolderPathFromVariables, not the raw attribute text.
          rootArchiveFolder = Utils.FolderPathFromVariables(configSettings.Attributes["RootArchiveFolder"].Value);
        }
        if (configSettings.HasAttribute("DestinationPathFolder")) {
          destinationPathFolder = configSettings.Attributes["DestinationPathFolder"].Value;
        }
        if (configSettings.HasAttribute("MessageArchiveFilename")) {
          messageArchiveFilename = configSettings.Attributes["MessageArchiveFilename"].Value;
        }
        if (configSettings.HasAttribute("AttachmentArchiveFilename")) {
          attachmentArchiveFilename = configSettings.Attributes["AttachmentArchiveFilename"].Value;
        }
        if (configSettings.HasAttribute("MessagePDFConversionFilename")) {
          messagePDFConversionFilename = configSettings.Attributes["MessagePDFConversionFilename"].Value;
        }
        if (configSettings.HasAttribute("AttachmentPDFConversionFilename")) {
          attachmentPDFConversionFilename = configSettings.Attributes["AttachmentPDFConversionFilename"].Value;
        }
        if (configSettings.HasAttribute("Counter")) {
          // int.Parse uses the current culture, and an empty attribute makes this line throw.
          counter = int.Parse(configSettings.Attributes["Counter"].Value.ToString());
        }
        if (configSettings.HasAttribute("MarkArchivedItems")) {
          markArchivedItems = bool.Parse(configSettings.Attributes["MarkArchivedItems"].Value.ToString());
        }
        if (configSettings.HasAttribute("AutocloseStatus")) {
          autocloseStatus = bool.Parse(configSettings.Attributes["AutocloseStatus"].Value.ToString());
        }
        if (configSettings.HasAttribute("SelectedCategory")) {
          selectedCategory = configSettings.Attributes["SelectedCategory"].Value;
        }
        if (configSettings.HasAttribute("MoveToEmailFolder")) {
          moveToEmailFolder = bool.Parse(configSettings.Attributes["MoveToEmailFolder"].Value.ToString());
        }
        if (configSettings.HasAttribute("ArchiveEmailFolder")) {
          archiveEmailFolder = configSettings.Attributes["ArchiveEmailFolder"].Value;
        }        
        if (configSettings.HasAttribute("DeleteArchivedEmails")) {
          deleteArchivedEmails = bool.Parse(configSettings.Attributes["DeleteArchivedEmails"].Value.ToString());
        }
        if (configSettings.HasAttribute("DeleteWithConfirmation")) {
          deleteWithConfirmation = bool.Parse(configSettings.Attributes["DeleteWithConfirmation"].Value.ToString());
        }
        if (configSettings.HasAttribute("ExportMetadata")) {
          exportMetadata = bool.Parse(configSettings.Attributes["ExportMetadata"].Value.ToString());
        }
        if (configSettings.HasAttribute("CreateSingleMetadata")) {
          createSingleMetadata = bool.Parse(configSettings.Attributes["CreateSingleMetadata"].Value.ToString());
        }
        if (configSettings.HasAttribute("AddColumnHeader")) {
          addColumnHeader = bool.Parse(configSettings.Attributes["AddColumnHeader"].Value.ToString());
        }
        if (configSettings.HasAttribute("MetadataType")) {
          metadataType = configSettings.Attributes["MetadataType"].Value;
        }
        if (configSettings.HasAttribute("DestinationMetadataFolder")) {
          destinationMetadataFolder = Utils.FolderPathFromVariables(configSettings.Attributes["DestinationMetadataFolder"].Value);
        }
        if (configSettings.HasAttribute("DestinationMetadataFilename")) {
          destinationMetadataFilename = configSettings.Attributes["DestinationMetadataFilename"].Value;
        }
        if (configSettings.HasAttribute("MakeBackupExcel")) {
          makeBackupExcel = bool.Parse(configSettings.Attributes["MakeBackupExcel"].Value.ToString());
        }
        // Each ';'-separated entry is added to the list. An entry containing "(" is reduced to the
        // text after its first "(" with trailing ')' characters removed, and other entries are
        // added unchanged.
        if (configSettings.HasAttribute("MetadataVariables")) {
          string metadataVariablesString = configSettings.Attributes["MetadataVariables"].Value;
          // An empty attribute adds nothing, while separators with nothing between them, or a
          // trailing ';', add empty strings.
          if (metadataVariablesString.Length > 0) {
            string[] variables = metadataVariablesString.Split(';');
            if (variables.Length > 0) {
              foreach (string strMetdataVariable in variables) {
                if (strMetdataVariable.Contains("(")) {
                  // For example, "Title(Subject)" gives "Subject(" cut after the parenthesis, then
                  // "Subject)" trimmed to "Subject"; an entry "Date" is added as "Date".
                  string strmv = strMetdataVariable.Substring(strMetdataVariable.IndexOf("(") + 1).TrimEnd(')');
                  metadataVariables.Add(strmv);
                } else {
                  metadataVariables.Add(strMetdataVariable);
                }
              }
            }
          }
        }
        if (configSettings.HasAttribute("CreateLog")) {
          createLog = bool.Parse(configSettings.Attributes["CreateLog"].Value.ToString());
        }
        if (configSettings.HasAttribute("DestinationLogFolder")) {
          // The log, background and error folders, along with ProcessExe and the command line, all
          // go through Utils.FolderPathFromVariables when read.
          destinationLogFolder = Utils.FolderPathFromVariables(configSettings.Attributes["DestinationLogFolder"].Value);
        }
        if (configSettings.HasAttribute("DestinationLogFilename")) {
          destinationLogFilename = configSettings.Attributes["DestinationLogFilename"].Value;
        }
        if (configSettings.HasAttribute("BackgroundProcessing")) {
          backgroundProcessing = bool.Parse(configSettings.Attributes["BackgroundProcessing"].Value.ToString());
        }
        if (configSettings.HasAttribute("BatchAutostart")) {
          batchAutostart = bool.Parse(configSettings.Attributes["BatchAutostart"].Value.ToString());
        }
        if (configSettings.HasAttribute("BackgroundProcessingFolder")) {
          backgroundProcessingFolder = Utils.FolderPathFromVariables(configSettings.Attributes["BackgroundProcessingFolder"].Value);
        }
        if (configSettings.HasAttribute("ErrorFolder")) {
          errorFolder = Utils.FolderPathFromVariables(configSettings.Attributes["ErrorFolder"].Value);
        }
        if (configSettings.HasAttribute("UseCommandline")) {
          useCommandline = bool.Parse(configSettings.Attributes["UseCommandline"].Value.ToString());
        }
        if (configSettings.HasAttribute("ProcessFilesImmediately")) {
          processFilesImmediately = bool.Parse(configSettings.Attributes["ProcessFilesImmediately"].Value.ToString());
        }
        if (configSettings.HasAttribute("SequentialCall")) {
          sequentialCall = bool.Parse(configSettings.Attributes["SequentialCall"].Value.ToString());
        }
        if (configSettings.HasAttribute("DoNotDeleteTemp")) {
          doNotDeleteTemp = bool.Parse(configSettings.Attributes["DoNotDeleteTemp"].Value.ToString());
        }
        if (configSettings.HasAttribute("ProcessExe")) {
          processExe = Utils.FolderPathFromVariables(configSettings.Attributes["ProcessExe"].Value);
        }
        if (configSettings.HasAttribute("CommandlineVariables")) {
          commandline = Utils.FolderPathFromVariables(configSettings.Attributes["CommandlineVariables"].Value);
        }
        if (configSettings.HasAttribute("CurrentUser")) {
          currentUser = configSettings.Attributes["CurrentUser"].Value;
        }
        if (configSettings.HasAttribute("CurrentFromAddress")) {
          currentFromAddress = configSettings.Attributes["CurrentFromAddress"].Value;
        }
        if (configSettings.HasAttribute("ConvertMSGFilenameForSentItems")) {
          convertMSGFilenameForSentItems = configSettings.Attributes["ConvertMSGFilenameForSentItems"].Value;
        }
        if (configSettings.HasAttribute("ConvertATTFilenameForSentItems")) {
          convertATTFilenameForSentItems = configSettings.Attributes["ConvertATTFilenameForSentItems"].Value;
        }
        if (configSettings.HasAttribute("ShowArchive")) {
          showArchive = bool.Parse(configSettings.Attributes["ShowArchive"].Value.ToString());
        }
        if (configSettings.HasAttribute("ShowConvertPDF")) {
          showConvertPDF = bool.Parse(configSettings.Attributes["ShowConvertPDF"].Value.ToString());
        }
        if (configSettings.HasAttribute("ShowConvertPDFAndEmail")) {
          showConvertPDFAndEmail = bool.Parse(configSettings.Attributes["ShowConvertPDFAndEmail"].Value.ToString());
        }
        if (configSettings.HasAttribute("ShowMergePDF")) {
          showMergePDF = bool.Parse(configSettings.Attributes["ShowMergePDF"].Value.ToString());
        }
        if (configSettings.HasAttribute("ShowMergePDFAndEmail")) {
          showMergePDFAndEmail = bool.Parse(configSettings.Attributes["ShowMergePDFAndEmail"].Value.ToString());
        }
      } catch {
        // A value that does not parse is the caller's to handle, not a partly read load.
        throw;
      }
      return this;
    }
    /// <summary>
    /// Appends one attribute per option to configSettings and returns that same element.
    /// SelectedLoginProfile, priority, timeout and the login credentials are not written, so those
    /// attributes keep whatever the element already held. Every exception is swallowed: a null
    /// string property ends the writes at that point, and the element comes back with only the
    /// attributes appended before it.
    /// </summary>
    public XmlElement SaveSettingsToXml(XmlDocument xd, XmlElement configSettings) {
      try {
        XmlAttribute xmlAttributeNode;
        // bool.ToString writes "True" or "False", which bool.Parse reads back when the element is
        // loaded again.
        xmlAttributeNode = xd.CreateAttribute("EnableToCreatePDF");
        xmlAttributeNode.Value = EnableToCreatePDF.ToString();
        // XmlAttributeCollection.Append removes an existing attribute of the same name, so saving
        // into an element that already holds the options replaces them instead of duplicating
        // them.
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ExportOption");
        xmlAttributeNode.Value = ExportOption.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ExportExtension");
        xmlAttributeNode.Value = ExportExtension.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ExtractAttachments");
        xmlAttributeNode.Value = ExtractAttachments.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("RootArchiveFolder");
        xmlAttributeNode.Value = RootArchiveFolder.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("DestinationPathFolder");
        xmlAttributeNode.Value = DestinationPathFolder.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("MessageArchiveFilename");
        xmlAttributeNode.Value = MessageArchiveFilename.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("AttachmentArchiveFilename");
        xmlAttributeNode.Value = AttachmentArchiveFilename.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("MessagePDFConversionFilename");
        xmlAttributeNode.Value = MessagePDFConversionFilename.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("AttachmentPDFConversionFilename");
        xmlAttributeNode.Value = AttachmentPDFConversionFilename.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("Counter");
        xmlAttributeNode.Value = Counter.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("MarkArchivedItems");
        xmlAttributeNode.Value = MarkArchivedItems.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("AutocloseStatus");
        xmlAttributeNode.Value = AutocloseStatus.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("SelectedCategory");
        xmlAttributeNode.Value = SelectedCategory.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("MoveToEmailFolder");
        xmlAttributeNode.Value = MoveToEmailFolder.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ArchiveEmailFolder");
        xmlAttributeNode.Value = ArchiveEmailFolder.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("DeleteArchivedEmails");
        xmlAttributeNode.Value = DeleteArchivedEmails.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("DeleteWithConfirmation");
        xmlAttributeNode.Value = DeleteWithConfirmation.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ExportMetadata");
        xmlAttributeNode.Value = ExportMetadata.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("CreateSingleMetadata");
        xmlAttributeNode.Value = CreateSingleMetadata.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("AddColumnHeader");
        xmlAttributeNode.Value = AddColumnHeader.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("MetadataType");
        xmlAttributeNode.Value = MetadataType;
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("DestinationMetadataFolder");
        xmlAttributeNode.Value = DestinationMetadataFolder.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("DestinationMetadataFilename");
        xmlAttributeNode.Value = DestinationMetadataFilename.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("MakeBackupExcel");
        xmlAttributeNode.Value = MakeBackupExcel.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        // Joins the entries with ';' and then trims, so ["Subject","Date"] becomes "Subject;Date;"
        // and then "Subject;Date".
        string metaDataVariablesString = "";
        if (MetadataVariables.Count > 0) {
          foreach (string metaDataVairable in MetadataVariables) {
            metaDataVariablesString += metaDataVairable + ';';
          }
        }
        if (metaDataVariablesString.Length > 0) {
          // TrimEnd removes every trailing ';', so trailing empty entries disappear: ["A",""]
          // gives "A;;" and is saved as "A".
          metaDataVariablesString = metaDataVariablesString.TrimEnd(';');
        }
        // Only the reduced names held in the list are written, so any text that came before "("
        // when the element was loaded is not saved again.
        xmlAttributeNode = xd.CreateAttribute("MetadataVariables");
        xmlAttributeNode.Value = metaDataVariablesString.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("CreateLog");
        xmlAttributeNode.Value = CreateLog.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("DestinationLogFolder");
        xmlAttributeNode.Value = DestinationLogFolder.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("DestinationLogFilename");
        xmlAttributeNode.Value = DestinationLogFilename.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("BackgroundProcessing");
        xmlAttributeNode.Value = BackgroundProcessing.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("BatchAutostart");
        xmlAttributeNode.Value = BatchAutostart.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("BackgroundProcessingFolder");
        xmlAttributeNode.Value = BackgroundProcessingFolder.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ErrorFolder");
        xmlAttributeNode.Value = ErrorFolder.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("UseCommandline");
        xmlAttributeNode.Value = UseCommandline.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ProcessFilesImmediately");
        xmlAttributeNode.Value = ProcessFilesImmediately.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("SequentialCall");
        xmlAttributeNode.Value = SequentialCall.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("DoNotDeleteTemp");
        xmlAttributeNode.Value = DoNotDeleteTemp.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ProcessExe");
        xmlAttributeNode.Value = ProcessExe.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("CommandlineVariables");
        xmlAttributeNode.Value = Commandline.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        // Conversion profile, GFI profile name and description are written after the other
        // options, under the same attribute names that GetSettingsFromXml reads.
        xmlAttributeNode = xd.CreateAttribute("FCProProfile");
        xmlAttributeNode.Value = ConversionProfile.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("SelectedGfiProfile");
        xmlAttributeNode.Value = SelectedGfiProfile.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("Description");
        xmlAttributeNode.Value = DescriptionGfiProfile.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("CurrentUser");
        xmlAttributeNode.Value = CurrentUser.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("CurrentFromAddress");
        xmlAttributeNode.Value = CurrentFromAddress.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ConvertMSGFilenameForSentItems");
        xmlAttributeNode.Value = ConvertMSGFilenameForSentItems.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ConvertATTFilenameForSentItems");
        xmlAttributeNode.Value = ConvertATTFilenameForSentItems.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ShowArchive");
        xmlAttributeNode.Value = ShowArchive.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ShowConvertPDF");
        xmlAttributeNode.Value = ShowConvertPDF.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ShowConvertPDFAndEmail");
        xmlAttributeNode.Value = ShowConvertPDFAndEmail.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ShowMergePDF");
        xmlAttributeNode.Value = ShowMergePDF.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
        xmlAttributeNode = xd.CreateAttribute("ShowMergePDFAndEmail");
        xmlAttributeNode.Value = ShowMergePDFAndEmail.ToString();
        configSettings.Attributes.Append(xmlAttributeNode);
      } catch {}
      // The element passed in is returned, so callers can chain on it or ignore the return value.
      return configSettings;
    }
    /// <summary>
    /// Goes from the given folder to its store and returns that store's root folder, not a folder
    /// found by type. It returns null when the store is null, when any call throws (a null argument
    /// included), or when the root is not a Folder.
    /// </summary>
    public Microsoft.Office.Interop.Outlook.Folder GetDefaultFolder(Microsoft.Office.Interop.Outlook.Folder currentMailFolder) {
      Microsoft.Office.Interop.Outlook.Store currentStore = null;
      Microsoft.Office.Interop.Outlook.MAPIFolder currentDefaultFolder = null;
      try {
        currentStore = currentMailFolder.Store;
        if (currentStore != null) {
          // GetRootFolder gives the top of the store's hierarchy, the parent of the mailbox's
          // visible folders.
          currentDefaultFolder = currentStore.GetRootFolder();
        }
      } catch {}
      // The as cast yields null instead of throwing when the MAPIFolder is not a Folder.
      return currentDefaultFolder as Microsoft.Office.Interop.Outlook.Folder;
    }
  }
}
