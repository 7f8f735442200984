/*
 * Writes collected document metadata to spreadsheet, CSV or XML files, and saves selected Outlook
 * mail attachments to a local folder as conversion jobs. Both export methods run under the shared
 * syncLock. Each one either writes a fresh file for the call or extends a cumulative file in
 * DestinationMetadataFolder. Metadata values are read by reflection: each public property is cast
 * to KeyVal<string, string>, and only KeyIDs listed in MetadataVariables are kept.
 * SaveAttachmentsLocal chooses a result name and working folder for each attachment and hands it
 * to SaveAttachment, or to SaveAttachmentWithGfi, which also zips the saved file. Both save
 * through a Redemption session, pick a free PDF result name, build a Job and write a .CONFIG file,
 * using static state of the partial class such as destinationFolder, overrideFilename and
 * attCopiedLocal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using static PrepareFilesForProcessing.InteractiveJobsProcessing;
using PrepareFilesForProcessing.Properties;
using System.Linq;

namespace PrepareFilesForProcessing
{
    public partial class PrepareFiles
    {
        #region Exports

        /// <summary>
        /// Writes one worksheet row per non-null Metadata and saves it as CSV or in the Aspose
        /// default format. With CreateSingleMetadata the workbook starts empty and goes to
        /// singleMetadataFilePath. Otherwise it extends the file named DestinationMetadataFilename
        /// with the lower-cased MetadataType as its extension, so "meta" and "CSV" give "meta.csv"
        /// in DestinationMetadataFolder. Row 0 always holds the column names and data rows go below
        /// it. isCsv picks only the save format, never the file name.
        /// </summary>
        public static void ExportMetadataAsExcelFile(ProcessingSettings settings, List<Metadata> xlsMetadatas, string singleMetadataFilePath, bool isCsv)
        {
            // Exports sharing syncLock run one at a time, so two calls cannot both load, extend
            // and save the cumulative file and lose each other's rows.
            lock (syncLock)
            {
                if (xlsMetadatas == null || xlsMetadatas.Count == 0) return;
                if (settings == null) return;

                // These options are used only when isCsv is set: commas as separators, every value
                // quoted, UTF-8 text.
                var saveOptions = new Aspose.Cells.TxtSaveOptions(Aspose.Cells.SaveFormat.CSV)
                {
                    Separator = ',',
                    QuoteType = Aspose.Cells.TxtValueQuoteType.Always,
                    Encoding = System.Text.Encoding.UTF8
                };

                // Any exception from here on ends the export silently, leaving on disk whatever
                // was saved last.
                try
                {
                    string xlsFilePath = Path.Combine(settings.DestinationMetadataFolder, settings.DestinationMetadataFilename + "." + settings.MetadataType.ToLower());
                    Aspose.Cells.Workbook xlsWorkbook = new Aspose.Cells.Workbook();
                    Aspose.Cells.Worksheet xlsWorksheet = xlsWorkbook.Worksheets[0];
                    int xlsrow = 1;

                    try
                    {
                        // Each folder is made in its own try, so an empty shared metadata folder does not
                        // keep the per-mail file's folder from being made.
                        if (!Directory.Exists(Path.GetDirectoryName(xlsFilePath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(xlsFilePath));
                        }
                    }
                    catch { }
                    try
                    {
                        if (!Directory.Exists(Path.GetDirectoryName(singleMetadataFilePath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(singleMetadataFilePath));
                        }
                    }
                    catch { }

                    // Single mode never reads an existing file. It builds the header, saves it,
                    // and after the rows are added saves again to the same path.
                    if (settings.CreateSingleMetadata)
                    {
                        int xlscol = 0;
                        // Column names come from the first metadata only. Values of later items
                        // are written only when their KeyID matches one of these names.
                        Metadata xlsMetadata = xlsMetadatas[0];
                        Type documentMetaDataType = xlsMetadata.GetType();
                        foreach (System.Reflection.PropertyInfo fi in documentMetaDataType.GetProperties())
                        {
                            object propValue =
                                documentMetaDataType.InvokeMember(fi.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty,
                                null, xlsMetadata, null);

                            // A public property of any other type makes this cast throw, and the
                            // outer catch then ends the whole export.
                            KeyVal<string, string> kv = (KeyVal<string, string>)propValue;
                            if (kv != null)
                            {
                                // Example: with MetadataVariables {"SUBJECT","DATE"} and
                                // properties whose KeyIDs are SUBJECT, FROM and DATE in that
                                // order, the header row reads SUBJECT, DATE. Each name goes into
                                // the next column, in property order.
                                if (settings.MetadataVariables.Contains(kv.KeyID))
                                {
                                    xlsWorksheet.Cells.InsertColumn(xlscol);
                                    xlsWorksheet.Cells[0, xlscol].PutValue(kv.KeyID);
                                    xlscol++;
                                }
                            }
                        }

                        // Writes the header-only file now. The same workbook gets the data rows
                        // below and is saved again at the end.
                        if (isCsv)
                            xlsWorkbook.Save(singleMetadataFilePath, saveOptions);
                        else
                            xlsWorkbook.Save(singleMetadataFilePath);
                    }
                    else
                    {
                        //Update metadata file
                        int xlscol = 0;
                        // Cumulative mode reuses the existing file's header when the file exists,
                        // and otherwise starts a new header from the first metadata.
                        Metadata xlsMetadata = xlsMetadatas[0];
                        if (System.IO.File.Exists(xlsFilePath))
                        {
                            // Replaces the empty workbook created above, so rows from earlier
                            // calls are kept and new rows are added below them.
                            xlsWorkbook = new Aspose.Cells.Workbook(xlsFilePath);
                            xlsWorksheet = xlsWorkbook.Worksheets[0];

                            var xlsColumns = xlsWorksheet.Cells.Columns;

                            #region Check if new columns are needed

                            // Holds the wanted column names, in property order, taken from the
                            // first metadata.
                            List<string> newMetadataVariables = new List<string>();
                            Type documentMetaDataType = xlsMetadata.GetType();
                            foreach (System.Reflection.PropertyInfo fi in documentMetaDataType.GetProperties())
                            {
                                object propValue =
                                    documentMetaDataType.InvokeMember(fi.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty,
                                    null, xlsMetadata, null);

                                KeyVal<string, string> kv = (KeyVal<string, string>)propValue;
                                if (kv != null)
                                {
                                    if (settings.MetadataVariables.Contains(kv.KeyID))
                                    {
                                        newMetadataVariables.Add(kv.KeyID);
                                    }
                                }
                            }

                            List<string> newMetadataVariablesExisting = new List<string>();
                            List<string> newMetadataVariablesNotExisting = new List<string>();
                            List<string> columnNameList = new List<string>();
                            // A header cell with no value throws on ToString and is skipped, so
                            // gaps in row 0 drop out of the list of existing names.
                            for (int columnIndex = 0; columnIndex <= xlsWorksheet.Cells.MaxDataColumn; columnIndex++)
                            {
                                try
                                {
                                    columnNameList.Add(xlsWorksheet.Cells[0, columnIndex].Value.ToString());
                                }
                                catch { }
                            }
                            bool allColumnsWillBeUsed = true;
                            // Splits the wanted names into those the file already has and those it
                            // lacks.
                            foreach (string newMeta in newMetadataVariables)
                            {
                                if (columnNameList.Contains(newMeta))
                                {
                                    newMetadataVariablesExisting.Add(newMeta);
                                }
                                else
                                {
                                    newMetadataVariablesNotExisting.Add(newMeta);
                                }
                            }
                            // Becomes false as soon as the file has any header that is no longer
                            // wanted. Wanted names that are missing from the file do not change
                            // it.
                            foreach (string columnName in columnNameList)
                            {
                                if (!newMetadataVariables.Contains(columnName))
                                {
                                    allColumnsWillBeUsed = false;
                                }
                            }

                            // Example: header A,B with wanted A,B,C keeps all columns in use, so C
                            // is appended at MaxDataColumn + 1 = 2 and the existing rows stay in
                            // place.
                            if (allColumnsWillBeUsed)
                            {
                                if (newMetadataVariablesNotExisting.Count > 0)
                                {
                                    int xlsNewcol = xlsWorksheet.Cells.MaxDataColumn + 1;
                                    foreach (string newMetadataVariable in newMetadataVariablesNotExisting)
                                    {
                                        xlsWorksheet.Cells.InsertColumn(xlsNewcol);
                                        xlsWorksheet.Cells[0, xlsNewcol].PutValue(newMetadataVariable);
                                        xlsNewcol++;
                                    }
                                }
                            }
                            else
                            {
                                // The file has a column that is no longer wanted. With
                                // MakeBackupExcel the old file is moved aside and a new workbook
                                // holding only the wanted columns takes its place. Without it, the
                                // old columns stay and only the missing names are appended.
                                if (settings.MakeBackupExcel)
                                {
                                    //Make backup of existing file
                                    string backupfile = xlsFilePath + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";
                                    // The backup name is the original full path followed by "_", a
                                    // yyyyMMddHHmmss timestamp and ".bak".
                                    try
                                    {
                                        try
                                        {
                                            // A failed move is ignored and the new workbook is
                                            // still built, so the save below overwrites the old
                                            // file without a backup.
                                            System.IO.File.Move(xlsFilePath, backupfile);
                                        }
                                        catch{}

                                        //Start a new one
                                        xlsWorkbook = new Aspose.Cells.Workbook();
                                        xlsWorksheet = xlsWorkbook.Worksheets[0];

                                        //Insert metadata variables
                                        xlscol = 0;
                                        foreach (string metaVariable in newMetadataVariables)
                                        {
                                            xlsWorksheet.Cells.InsertColumn(xlscol);
                                            xlsWorksheet.Cells[0, xlscol].PutValue(metaVariable);
                                            xlscol++;
                                        }
                                    }
                                    catch { }
                                }
                                else
                                {
                                    // New column names start at the count of the worksheet's
                                    // column collection and are placed one per column from there.
                                    xlscol = xlsColumns.Count;
                                    foreach (string newMetadataVariable in newMetadataVariablesNotExisting)
                                    {
                                        xlsWorksheet.Cells.InsertColumn(xlscol);
                                        xlsWorksheet.Cells[0, xlscol].PutValue(newMetadataVariable);
                                        xlscol++;
                                    }
                                }

                            }
                            #endregion
                        }
                        else
                        {
                            //Insert all metadata variables
                            Type documentMetaDataType = xlsMetadatas[0].GetType();
                            // No file exists yet, so the header is built from the first metadata
                            // exactly as in single mode. xlsMetadata is that same first item.
                            foreach (System.Reflection.PropertyInfo fi in documentMetaDataType.GetProperties())
                            {
                                object propValue =
                                    documentMetaDataType.InvokeMember(fi.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty,
                                    null, xlsMetadata, null);

                                KeyVal<string, string> kv = (KeyVal<string, string>)propValue;
                                if (kv != null)
                                {
                                    if (settings.MetadataVariables.Contains(kv.KeyID))
                                    {
                                        xlsWorksheet.Cells.InsertColumn(xlscol);
                                        xlsWorksheet.Cells[0, xlscol].PutValue(kv.KeyID);
                                        xlscol++;
                                    }
                                }
                            }
                        }

                        // Saves the header now. The rows added below are written to the same path
                        // by the final save.
                        if (isCsv)
                            xlsWorkbook.Save(xlsFilePath, saveOptions);
                        else
                            xlsWorkbook.Save(xlsFilePath);
                    }

                    // Maps each header text to its column index from whichever workbook is
                    // current. Empty header cells are skipped, and a repeated name keeps its
                    // rightmost column.
                    Dictionary<string, int> colNames = new Dictionary<string, int>();
                    for (int columnIndex = 0; columnIndex <= xlsWorksheet.Cells.MaxDataColumn; columnIndex++)
                    {
                        try
                        {
                            colNames[xlsWorksheet.Cells[0, columnIndex].Value.ToString()] = columnIndex;
                        }
                        catch { }
                    }

                    // Null entries produce no row.
                    foreach (Metadata xlsMetadata in xlsMetadatas)
                    {
                        if (xlsMetadata == null) continue;

                        // Each metadata starts just below the last used row, so in cumulative mode
                        // rows pile up across calls. Example: a header plus 3 data rows gives
                        // MaxDataRow 3, so the next row written is 4.
                        xlsrow = xlsWorksheet.Cells.MaxDataRow + 1;

                        Type documentMetaDataType = xlsMetadata.GetType();
                        foreach (System.Reflection.PropertyInfo fi in documentMetaDataType.GetProperties())
                        {
                            object propValue =
                                documentMetaDataType.InvokeMember(fi.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty,
                                null, xlsMetadata, null);

                            KeyVal<string, string> kv = (KeyVal<string, string>)propValue;
                            if (kv != null)
                            {
                                if (settings.MetadataVariables.Contains(kv.KeyID))
                                {
                                    // A chosen variable with no matching header column keeps col
                                    // at -1 and is not written. The KeyNotFoundException from the
                                    // lookup is swallowed.
                                    int col = -1;
                                    try
                                    {
                                        col = colNames[kv.KeyID];
                                    }
                                    catch { }
                                    if (col >= 0)
                                    {
                                        xlsWorksheet.Cells[xlsrow, col].PutValue(kv.Value);
                                    }
                                }
                            }
                        }

                        xlsrow++;

                    }

                    // The header row is always in the workbook. AddColumnHeader only decides
                    // whether row 0 is shown, at height 10, or hidden.
                    if (settings.AddColumnHeader)
                    {
                        xlsWorksheet.Cells.UnhideRow(0, 10);
                    }
                    else
                    {
                        xlsWorksheet.Cells.HideRow(0);
                    }

                    // The final save goes to the same file the header was saved to earlier in this
                    // call.
                    if (settings.CreateSingleMetadata)
                    {
                        if (isCsv)
                            xlsWorkbook.Save(singleMetadataFilePath, saveOptions);
                        else
                            xlsWorkbook.Save(singleMetadataFilePath);
                    }
                    else
                    {
                        if (isCsv)
                            xlsWorkbook.Save(xlsFilePath, saveOptions);
                        else
                            xlsWorkbook.Save(xlsFilePath);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a "document" element owned by metadataXmlDoc but does not attach it; the caller
        /// appends it. It holds a "files" list with one "file" per metadata carrying its path and
        /// filetype, then a "metadata" element with one "variable" per chosen KeyID. Returns null
        /// on any exception, including an empty list where metas[0] throws.
        /// </summary>
        public static XmlElement CreateMetadataForFile(ProcessingSettings settings, List<Metadata> metas, XmlDocument metadataXmlDoc)
        {
            XmlElement xmlMetadata = null;

            try
            {

                // Only the first item supplies variable values. The other items add file entries
                // only.
                Metadata meta = metas[0];
                xmlMetadata = metadataXmlDoc.CreateElement("document");

                XmlElement xmlMetadataFileS = metadataXmlDoc.CreateElement("files");
                foreach (Metadata meta2 in metas)
                {
                    XmlElement xmlMetadataFile = metadataXmlDoc.CreateElement("file");
                    XmlAttribute metaAttrFileType = metadataXmlDoc.CreateAttribute("filetype");
                    // The filetype attribute is always present but stays empty unless FILETYPE is
                    // a chosen variable.
                    metaAttrFileType.Value = settings.MetadataVariables.Contains("FILETYPE") ? meta2.FileType.Value : "";
                    xmlMetadataFile.Attributes.Append(metaAttrFileType);
                    XmlAttribute metaAttrFilePath = metadataXmlDoc.CreateAttribute("path");
                    // Every file entry carries its path, whether or not a path variable is chosen.
                    metaAttrFilePath.Value = meta2.Path.Value;
                    xmlMetadataFile.Attributes.Append(metaAttrFilePath);
                    xmlMetadataFileS.AppendChild(xmlMetadataFile);
                }
                xmlMetadata.AppendChild(xmlMetadataFileS);

                XmlElement xmlMetadataMetadata = metadataXmlDoc.CreateElement("metadata");
                Type documentMetaDataType = meta.GetType();
                foreach (System.Reflection.PropertyInfo fi in documentMetaDataType.GetProperties())
                {
                    object propValue =
                        documentMetaDataType.InvokeMember(fi.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty,
                        null, meta, null);

                    KeyVal<string, string> kv = (KeyVal<string, string>)propValue;
                    // Path and filetype are left out here whatever their case, because the file
                    // entries already carry them. Example: variables {"PATH","SUBJECT"} give one
                    // variable element, named SUBJECT.
                    if (settings.MetadataVariables.Contains(kv.KeyID) && kv.KeyID.ToLower() != "path" && kv.KeyID.ToLower() != "filetype")
                    {
                        XmlElement xmlMetadataVariable = metadataXmlDoc.CreateElement("variable");

                        XmlAttribute metaAttrK = metadataXmlDoc.CreateAttribute("name");
                        metaAttrK.Value = kv.KeyID;
                        xmlMetadataVariable.Attributes.Append(metaAttrK);

                        XmlAttribute metaAttrV = metadataXmlDoc.CreateAttribute("value");
                        // The value is taken from kv.Value, or is empty when kv is null.
                        metaAttrV.Value = (kv != null) ? kv.Value : "";
                        xmlMetadataVariable.Attributes.Append(metaAttrV);

                        xmlMetadataMetadata.AppendChild(xmlMetadataVariable);
                    }
                }
                xmlMetadata.AppendChild(xmlMetadataMetadata);
            }
            catch { xmlMetadata = null; }

            return xmlMetadata;
        }

        /// <summary>
        /// Writes the metadata list as one "document" element. Single mode saves a new file at
        /// singleMetadataFilePath whose "documents" root holds just this document. Cumulative mode
        /// loads the file named as in the spreadsheet export, appends the document under the
        /// existing root, and saves it back. A new "documents" root is used when the file is
        /// absent.
        /// </summary>
        public static void ExportMetadataFileAsXml(ProcessingSettings settings, List<Metadata> metadatas, string singleMetadataFilePath)
        {
            // Shares syncLock with the spreadsheet export, so a load, append and save of the
            // cumulative file is never interleaved with another export.
            lock (syncLock)
            {
                if (metadatas == null || metadatas.Count == 0) return;
                if (settings == null) return;

                try
                {
                    // Same naming rule as the spreadsheet export: folder, base name and the
                    // lower-cased MetadataType as extension.
                    string xmlFilePath = Path.Combine(settings.DestinationMetadataFolder, settings.DestinationMetadataFilename + "." + settings.MetadataType.ToLower());

                    try
                    {
                        if (!Directory.Exists(Path.GetDirectoryName(xmlFilePath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(xmlFilePath));
                        }
                    }
                    catch { }
                    try
                    {
                        if (!Directory.Exists(Path.GetDirectoryName(singleMetadataFilePath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(singleMetadataFilePath));
                        }
                    }
                    catch { }

                    if (settings.CreateSingleMetadata)
                    {
                        XmlDocument metadataXmlDoc = new XmlDocument();
                        XmlElement xmlMetadataMain = metadataXmlDoc.CreateElement("documents");

                        XmlElement xmlMetadata = null;
                        if (metadatas.Count > 0)
                        {
                            xmlMetadata = CreateMetadataForFile(settings, metadatas, metadataXmlDoc);
                        }
                        // If building the element failed, the file is still saved with an empty
                        // "documents" root.
                        if (xmlMetadata != null)
                    	{
                            xmlMetadataMain.AppendChild(xmlMetadata);
                    	}

                        metadataXmlDoc.AppendChild(xmlMetadataMain);
                        metadataXmlDoc.Save(singleMetadataFilePath);
                    }
                    else
                    {
                        //Update metadata file
                        XmlDocument metadataXmlDoc = new XmlDocument();
                        XmlElement xmlMetadataMain = null;
                        if (System.IO.File.Exists(xmlFilePath))
                        {
                            // An existing root is reused whatever its name. A file that is not
                            // well-formed XML throws, and the outer catch ends the export with
                            // nothing saved.
                            metadataXmlDoc.Load(xmlFilePath);
                            xmlMetadataMain = metadataXmlDoc.DocumentElement;
                        }
                        else
                        {
                            // The new root is created here and becomes the document element only
                            // when it is appended below.
                            xmlMetadataMain = metadataXmlDoc.CreateElement("documents");
                        }

                        XmlElement xmlMetadata = null;
                        if (metadatas.Count > 0)
                        {
                            xmlMetadata = CreateMetadataForFile(settings, metadatas, metadataXmlDoc);
                        }
                        if (xmlMetadata != null)
                        {
                            xmlMetadataMain.AppendChild(xmlMetadata);
                        }

                        // When the root came from Load, it is already the document element.
                        // XmlDocument.AppendChild moves a node already in the tree instead of
                        // adding a second root.
                        metadataXmlDoc.AppendChild(xmlMetadataMain);
                        metadataXmlDoc.Save(xmlFilePath);
                    }
                }
                catch { }
            }
        }

        #endregion Exports

        #region Attachments

        /// <summary>
        /// Saves one attachment under a borrowed temporary name in localAttachmentFolder, picks a
        /// free PDF result path and, outside pure background mode, returns a Job describing it. It
        /// also writes a .CONFIG file beside the saved file. Returns null when att is null, when
        /// the save fails, or when the result path stays too long.
        /// </summary>
        private static Job SaveAttachment(string pdfResultFilePath, string localAttachmentFolder, Microsoft.Office.Interop.Outlook.Attachment att, Microsoft.Office.Interop.Outlook.MailItem parentAtt, Microsoft.Office.Interop.Outlook.Folder currentFolder,
            ProcessingSettings settings, bool emailResult)
        {
            if (att == null) { return null; }

            // GetTempFileName creates an empty file in the system temp folder. Only its unique
            // name is borrowed, with the attachment's extension, and that file is deleted in
            // finally. Example: "tmp5.tmp" and "report.docx" give "tmp5.docx" in
            // localAttachmentFolder.
            string origTempFilename = System.IO.Path.GetTempFileName();
            string tempFilePath = Path.Combine(localAttachmentFolder, Path.ChangeExtension(Path.GetFileName(origTempFilename), Path.GetExtension(att.FileName)));

            string attachmentFile = "";
            string resultFile = "";
            string logMessage = "";
            int transactionId = GetCurrentTransactionId();

            Redemption.RDOAttachment item = null;
            // The attachment is saved through a Redemption session. If logon or the lookup fails,
            // item stays null, and SaveAsFile below throws into the catch, which logs a save
            // error.
            Redemption.RDOSession session = new Redemption.RDOSession();
            try
            {
                session.Logon(null, null, null, null, null, null);
                item = session.GetRDOObjectFromOutlookObject(att);
            }
            catch { }
            Job resultjob = null;

            try
            {

                item.SaveAsFile(tempFilePath);
                attachmentFile = tempFilePath;

                // A result path of MAX_PATH characters or more is shortened with ReduceFilePath
                // against destinationFolder. If it is still too long, the attempt is logged and
                // null is returned, while finally still cleans up.
                if (pdfResultFilePath.Length >= MAX_PATH)
                {
                    string newpath = Utils.ReduceFilePath(destinationFolder, pdfResultFilePath);

                    if (newpath.Length >= MAX_PATH)
                    {
                        logMessage = "\"" + att.FileName + "\";" + newpath + ": " + Resources.pathTooLong;
                        Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        return resultjob;
                    }

                    pdfResultFilePath = newpath;
                    if (!Directory.Exists(Path.GetDirectoryName(pdfResultFilePath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(pdfResultFilePath));
                    }
                }

                resultFile = pdfResultFilePath;
                // Unless overrideFilename is set, a name clash is resolved by adding "-1", "-2"
                // and so on until CheckName accepts the name; for example "Invoice.PDF" becomes
                // "Invoice-1.PDF". A suffixed name always ends in ".PDF". The folder is listed
                // only once.
                if (!overrideFilename && Directory.Exists(Path.GetDirectoryName(pdfResultFilePath)))
                {
                    string[] existingFilenames = System.IO.Directory.GetFiles(Path.GetDirectoryName(pdfResultFilePath), "*.*");
                    if (existingFilenames.Length > 0)
                    {
                        if (!Utils.CheckName(resultFile, existingFilenames))
                        {
                            int runIndex = 1;
                            while (true)
                            {
                                resultFile = Path.Combine(Path.GetDirectoryName(pdfResultFilePath),
                                    Path.GetFileNameWithoutExtension(pdfResultFilePath) + "-" + runIndex.ToString() + ".PDF");
                                if (Utils.CheckName(resultFile, existingFilenames)) { break; }
                                runIndex++;
                            }
                        }
                    }
                }
                pdfResultFilePath = resultFile;

                // Every job built here, and its config, uses the PDF conversion type.
                string convertType = "PDF";

                string mailid = "";
                if (parentAtt != null)
                {
                    mailid = parentAtt.EntryID;
                }

                //Add jobs only if BckGPrs is false or any BckGPrs is true but result of email is true
                if ((!settings.BackgroundProcessing || emailResult))
                {
                    // In background mode with no emailResult no Job is returned, but the saved
                    // file and its config file are still written below.
                    resultjob = new Job(settings, new List<Metadata>());
                    resultjob.TransactionId = transactionId;
                    resultjob.OriginalFilename = att.FileName;
                    resultjob.FilePath = attachmentFile;
                    // The extension is stored without its dot, e.g. "docx" for "report.docx".
                    resultjob.FileExtension = Path.GetExtension(att.FileName).Trim(new Char[] { '.' });
                    resultjob.ResultPdfFilePath = pdfResultFilePath;
                    resultjob.Override = overrideFilename;
                    resultjob.ConversionType = convertType;
                    resultjob.AttachmentPaths = "";
                    resultjob.MailId = mailid;
                    resultjob.InternalGuid = Guid.NewGuid().ToString();
                }

                //Config
                string cfgfile = Path.Combine(Path.GetDirectoryName(attachmentFile), Path.GetFileNameWithoutExtension(attachmentFile) + ".CONFIG");
                // The config file has the saved file's name with a ".CONFIG" extension. It is
                // written for every successful save, with an empty metadata list.
                WriteConfigFileForBachProcessing(transactionId, cfgfile, mailid, convertType, attachmentFile, Path.GetExtension(att.FileName).Trim(new Char[] { '.' }), pdfResultFilePath, overrideFilename,
                    "", att.FileName, false, settings, new List<Metadata>(), new Metadata());

                // attCopiedLocal is shared static state that counts the attachments saved so far.
                attCopiedLocal++;
                logMessage = "\"" + att.FileName + "\";" + tempFilePath + ": " + Resources.attSavedLocal;
                Utils.WriteLog(transactionId, true, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);

            }
            catch (Exception ex2)
            {
                // attachmentFile is still empty when SaveAsFile itself failed, so the log line
                // then shows no path.
                logMessage = "\"" + att.FileName + "\";" + attachmentFile + ": " + Resources.attSaving + " - " + ex2.Message + ".";
                Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                return null;
            }
            finally
            {
                // Deletes only the borrowed temp-folder file. The saved attachment stays in
                // localAttachmentFolder for conversion.
                if (System.IO.File.Exists(origTempFilename))
                {
                    try { System.IO.File.Delete(origTempFilename); }
                    catch{}
                }
                // Logs off and releases the COM objects on every path, including the early returns
                // above.
                try
                {
                    session.Logoff();
                    if (item != null)
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
                }
                catch { }
            }

            return resultjob;
        }

        /// <summary>
        /// Works like SaveAttachment, but also packs the saved attachment into a .ZIP with the
        /// selected GFI profile. The Job and config file point at that archive, and the unpacked
        /// copy is deleted afterwards. Also returns null when no root settings folder is found.
        /// </summary>
        private static Job SaveAttachmentWithGfi(string pdfResultFilePath, string localAttachmentFolder, Microsoft.Office.Interop.Outlook.Attachment att, Microsoft.Office.Interop.Outlook.MailItem parentAtt, Microsoft.Office.Interop.Outlook.Folder currentFolder,
            ProcessingSettings settings, bool emailResult)
        {
            if (att == null) { return null; }

            // Assigns the shared settingsFolderPath field, which the profile path below is built
            // from.
            settingsFolderPath = GetRootSettingsFolder();
            if (String.IsNullOrEmpty(settingsFolderPath)) { return null; }

            string origTempFilename = Path.GetTempFileName();
            string tempFilePath = Path.Combine(localAttachmentFolder, Path.ChangeExtension(Path.GetFileName(origTempFilename), Path.GetExtension(att.FileName)));
            // The archive shares the base name of the saved attachment, e.g. "tmp5.ZIP" next to
            // "tmp5.docx".
            string tempFilePathZip = Path.Combine(localAttachmentFolder, Path.ChangeExtension(Path.GetFileName(origTempFilename), ".ZIP"));
            // The profile file lives under the settings folder in Profiles and is named after
            // SelectedGfiProfile, e.g. "Default.gfi".
            string gfiProfilePath = Path.Combine(settingsFolderPath, "Profiles", settings.SelectedGfiProfile + ".gfi");

            string attachmentFile = "";
            string resultFile = "";
            string logMessage = "";
            string zipentryfilename = "";
            int transactionId = GetCurrentTransactionId();

            // A .zip attachment saved under the temp name would get the archive's own path, since
            // the extensions differ only in case. It is renamed instead: "tmp5.zip" becomes
            // "tmp5_SourceForZip.zip", while the archive stays "tmp5.ZIP".
            if (Path.GetExtension(att.FileName).ToLower() == ".zip")
            {
                tempFilePath = Path.Combine(Path.GetDirectoryName(tempFilePath), Path.GetFileNameWithoutExtension(tempFilePath) + "_SourceForZip" + Path.GetExtension(tempFilePath));
            }

            InteractiveJobsProcessing.Job resultjob = null;

            Redemption.RDOAttachment item = null;
            Redemption.RDOSession session = new Redemption.RDOSession();
            try
            {
                session.Logon(null, null, null, null, null, null);
                item = session.GetRDOObjectFromOutlookObject(att);
            }
            catch { }

            try
            {
                item.SaveAsFile(tempFilePath);
                attachmentFile = tempFilePath;

                if (pdfResultFilePath.Length >= MAX_PATH)
                {
                    string newpath = Utils.ReduceFilePath(destinationFolder, pdfResultFilePath);

                    if (newpath.Length >= MAX_PATH)
                    {
                        logMessage = "\"" + att.FileName + "\";" + newpath + ": " + Resources.pathTooLong;
                        Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                        return resultjob;
                    }

                    pdfResultFilePath = newpath;
                    if (!Directory.Exists(Path.GetDirectoryName(pdfResultFilePath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(pdfResultFilePath));
                    }
                }

                resultFile = pdfResultFilePath;
                if (!overrideFilename && Directory.Exists(Path.GetDirectoryName(pdfResultFilePath)))
                {
                    string[] existingFilenames = System.IO.Directory.GetFiles(Path.GetDirectoryName(pdfResultFilePath), "*.*");
                    if (existingFilenames.Length > 0)
                    {
                        if (!Utils.CheckName(resultFile, existingFilenames))
                        {
                            int runIndex = 1;
                            while (true)
                            {
                                resultFile = Path.Combine(Path.GetDirectoryName(pdfResultFilePath),
                                    Path.GetFileNameWithoutExtension(pdfResultFilePath) + "-" + runIndex.ToString() + ".PDF");
                                if (Utils.CheckName(resultFile, existingFilenames)) { break; }
                                runIndex++;
                            }
                        }
                    }
                }
                pdfResultFilePath = resultFile;

                #region GFI Compress file

                // The entry name inside the archive is the attachment's name with invalid
                // characters replaced by "_" and its own extension kept. When FileName is empty,
                // the result PDF's file name is used instead.
                string origFilename = att.FileName != null && att.FileName.Length > 0 ? Path.GetFileNameWithoutExtension(att.FileName) : Path.GetFileName(pdfResultFilePath);
                zipentryfilename = Utils.ReplaceInvalidChars(origFilename, false, "_") + Path.GetExtension(att.FileName);

                // Runs after the result name is final, because CreateZip is handed
                // pdfResultFilePath along with the profile, source file, entry name and mail
                // context.
                CreateZip(tempFilePathZip, gfiProfilePath, tempFilePath, zipentryfilename, parentAtt, currentFolder, settings, pdfResultFilePath);

                #endregion

                string convertType = "PDF";

                string mailid = "";
                if (parentAtt != null)
                {
                    mailid = parentAtt.EntryID;
                }

                //Add jobs only if BckGPrs is false or any BckGPrs is true but result of email is true
                if ((!settings.BackgroundProcessing || emailResult))
                {
                    resultjob = new Job(settings, new List<Metadata>());
                    resultjob.TransactionId = transactionId;
                    resultjob.OriginalFilename = att.FileName;
                    // The job's FilePath is the archive, while FileExtension is still the
                    // attachment's own extension.
                    resultjob.FilePath = tempFilePathZip;
                    resultjob.FileExtension = Path.GetExtension(att.FileName).Trim(new Char[] { '.' });
                    resultjob.ResultPdfFilePath = pdfResultFilePath;
                    resultjob.Override = overrideFilename;
                    resultjob.ConversionType = convertType;
                    resultjob.AttachmentPaths = "";
                    resultjob.MailId = mailid;
                    resultjob.InternalGuid = Guid.NewGuid().ToString();
                }

                //Config
                string cfgfile = Path.Combine(Path.GetDirectoryName(tempFilePathZip), Path.GetFileNameWithoutExtension(tempFilePathZip) + ".CONFIG");
                // The config file is named after the archive, not after the saved attachment.
                WriteConfigFileForBachProcessing(transactionId, cfgfile, mailid, convertType, tempFilePathZip, Path.GetExtension(att.FileName).Trim(new Char[] { '.' }),
                    pdfResultFilePath, overrideFilename, "", att.FileName, false, settings, new List<Metadata>(), new Metadata());

                attCopiedLocal++;
                logMessage = "\"" + att.FileName + "\";" + tempFilePath + ": " + Resources.attSavedLocal;
                Utils.WriteLog(transactionId, true, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);

            }
            catch (Exception ex2)
            {
                logMessage = "\"" + att.FileName + "\";" + attachmentFile + ": " + Resources.attSaving + " - " + ex2.Message + ".";
                Utils.WriteLog(transactionId, false, logMessage, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                return null;
            }
            finally
            {
                if (System.IO.File.Exists(origTempFilename))
                {
                    try { System.IO.File.Delete(origTempFilename); }
                    catch{}
                }
                // The saved source is deleted because the archive replaces it. It is also removed
                // after an early return that happens once the file has been saved.
                if (System.IO.File.Exists(attachmentFile))
                {
                    try { System.IO.File.Delete(attachmentFile); }
                    catch{}
                }
                try
                {
                    session.Logoff();
                    if (item != null)
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
                }
                catch { }
            }

            return resultjob;
        }

        /// <summary>
        /// For each selected attachment, builds a result PDF path, picks the working folder, saves
        /// the attachment by the plain or GFI path, and collects the non-null jobs. Without
        /// isLicense only the first attachment is handled. All attachment COM objects are released
        /// before returning, so the caller must not use them afterwards.
        /// </summary>
        public static List<Job> SaveAttachmentsLocal(List<Microsoft.Office.Interop.Outlook.Attachment> selectedAttachments, Microsoft.Office.Interop.Outlook.Folder currentFolder,
            ProcessingSettings settings, bool emailResult, bool isLicense)
        {
            List<Job> pdfJobs = new List<Job>();

            string tempJobPath = "";
            string finalResult = "";
            Microsoft.Office.Interop.Outlook.MAPIFolder sentfolder = null;
            try
            {
                // Looks up the Sent Mail folder of the store that holds the active explorer's
                // current folder. Any failure leaves it null, which selects the normal filename
                // model.
                sentfolder = OutlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(
                    Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail);
            }
            catch { }
            // The sent-items model is used only when the current folder is that Sent Mail folder,
            // matched by EntryID, and the model is not empty.
            string filenameModel = (sentfolder != null && currentFolder.EntryID == sentfolder.EntryID && settings.ConvertATTFilenameForSentItems.Length > 0) ?
                settings.ConvertATTFilenameForSentItems : settings.AttachmentPDFConversionFilename;

            // Background processing without emailResult works in BackgroundProcessingFolder. Every
            // other case uses the shared tempUploadsFolder.
            if (settings.BackgroundProcessing && !emailResult)
            {
                tempJobPath = settings.BackgroundProcessingFolder;
            }
            else
            {
                tempJobPath = tempUploadsFolder;
            }

            // An empty path skips creation. If the folder cannot be created, an empty list is
            // returned before any attachment is touched.
            if (tempJobPath.Length > 0 && !Directory.Exists(tempJobPath))
            {
                try
                {
                    Directory.CreateDirectory(tempJobPath);
                }
                catch
                {
                    return pdfJobs;
                }
            }

            try
            {
                foreach (Microsoft.Office.Interop.Outlook.Attachment att in selectedAttachments)
                {
                    Job pdfjob = null;
                    // A parent that is not a MailItem makes this cast throw. The outer catch then
                    // ends the loop and returns the jobs collected so far.
                    Microsoft.Office.Interop.Outlook.MailItem parentMail = (Microsoft.Office.Interop.Outlook.MailItem)att.Parent;

                    // SaveCount runs once per attachment before the save, whether or not the save
                    // later succeeds.
                    SaveCount(settings);

                    // A single attachment uses destinationFilename, adding ".PDF" unless it
                    // already ends in ".pdf" in any case; "C:\Out\Invoice" gives
                    // "C:\Out\Invoice.PDF". Several attachments get names built from the model and
                    // the mail, with invalid characters replaced by "_", in destinationFolder.
                    // There ".PDF" depends on whether the model ends in ".pdf", not on the built
                    // name.
                    if (selectedAttachments.Count == 1)
                    {
                        finalResult = destinationFilename + ((!destinationFilename.ToLower().EndsWith(".pdf")) ? ".PDF" : "");
                    }
                    else
                    {
                        finalResult = Path.Combine(destinationFolder, Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(filenameModel, parentMail, false, currentFolder, att, settings).Trim(), false, "_") + ((!filenameModel.ToLower().EndsWith(".pdf")) ? ".PDF" : ""));
                    }

                    // Resources.none marks that no GFI profile is selected, so the plain save
                    // without a zip step is used.
                    if (settings.SelectedGfiProfile == Resources.none)
                    {
                        pdfjob = SaveAttachment(finalResult, tempJobPath,
                        att, parentMail, currentFolder, settings, emailResult);
                    }
                    else
                    {
                        pdfjob = SaveAttachmentWithGfi(finalResult, tempJobPath,
                        att, parentMail, currentFolder, settings, emailResult);
                    }
                    if (pdfjob != null)
                    {
                        pdfJobs.Add(pdfjob);
                    }
                    // Without a license the loop stops after the first attachment, whether or not
                    // its save produced a job.
                    if (!isLicense)
                    {
                        break;
                    }
                }

            }
            catch { }
            finally
            {
                try
                {
                    // Releases every attachment in the list, including any the loop never reached.
                    // A failing release silently skips the ones after it and the Sent Mail folder.
                    foreach (Microsoft.Office.Interop.Outlook.Attachment att in selectedAttachments)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(att);
                    }
                    if (sentfolder != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(sentfolder);
                    }
                }
                catch { }
            }


            return pdfJobs;
        }

        #endregion Attachments
    }
}
