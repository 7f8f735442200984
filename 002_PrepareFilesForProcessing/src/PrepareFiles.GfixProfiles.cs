/*
 * Packs and unpacks profile archives built around an XML .gfi file and the component files it
 * references, and builds one zip package per message. CreateGfixProfile stores each referenced
 * file under "$gfi_components$", named by its ID plus extension, and cuts the .gfi's file paths
 * down to bare names. OpenGfixProfile reverses this: it extracts into a folder named newName,
 * moves each component to its bare name and writes the full paths back into the .gfi. CreateZip
 * instead stores components under their own file names, fills in variables in the XML and the
 * cover page, and adds one data file. All three write entries with ZipStorer using Store (no
 * compression) and swallow their exceptions, so callers see problems only as missing files or an
 * empty returned path.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using System.IO;
using Microsoft.Office;
using System.Xml;
using System.Windows.Forms;
using System.IO.Compression;

namespace PrepareFilesForProcessing
{
    public partial class PrepareFiles
    {
        /// <summary>
        /// Unpacks the archive at GfixProfilePath and returns profilesFolder\newName.gfi, or ""
        /// when the folder, the .gfi entry or the rename fails. Example: profilesFolder
        /// "C:\Profiles", archive "D:\in\Office.gfix", newName "Office2". It extracts into
        /// C:\Profiles\Office2, expects C:\Profiles\Office2\Office.gfi and moves that file to
        /// C:\Profiles\Office2.gfi. Components end up in C:\Profiles\Office2\$gfi_components$. The
        /// returned path can be set even when rewriting the XML failed, because those errors are
        /// swallowed.
        /// </summary>
        public static string OpenGfixProfile(string profilesFolder, string GfixProfilePath, string newName)
        {
            string gfiFile = "";
            string tempGfiFileName = "";
            // zip starts as a new instance, not null, so the finally block calls Close on
            // something even when Open throws; that call has its own try.
            ZipStorer zip = new ZipStorer();
            string tempValdevanGfixProfilePath = Path.Combine(profilesFolder, newName);
            string gfiComponents = "$gfi_components$";
            try
            {
                // Errors from creating the folder are ignored. The Exists check below then decides
                // whether anything is extracted, so a folder that can't be made yields "".
                if (!Directory.Exists(tempValdevanGfixProfilePath))
                {
                    try
                    {
                        Directory.CreateDirectory(tempValdevanGfixProfilePath);
                    }
                    catch
                    {

                    }
                }

                if (Directory.Exists(tempValdevanGfixProfilePath))
                {
                    zip = ZipStorer.Open(GfixProfilePath, FileAccess.Read);
                    List<ZipStorer.ZipFileEntry> Dir = zip.ReadCentralDir();
                    string currentPart;
                    foreach (ZipStorer.ZipFileEntry entry in Dir)
                    {
                        // An absolute entry name or one with ".." can resolve outside the
                        // extraction folder; such entries are skipped, not written.
                        currentPart = Path.Combine(tempValdevanGfixProfilePath, entry.FilenameInZip);
                        if (!IsPathInsideFolder(tempValdevanGfixProfilePath, currentPart))
                        {
                            continue;
                        }
                        // Entries in subfolders, such as those under $gfi_components$, need their
                        // parent directory created before ExtractFile can write them.
                        if (!Directory.Exists(Path.GetDirectoryName(currentPart)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(currentPart));
                        }
                        zip.ExtractFile(entry, currentPart);
                    }
                    // The XML is expected at the archive root under the archive's own name with
                    // ".gfi", which is the name CreateGfixProfile gives it: "Office.gfix" gives
                    // "Office.gfi".
                    gfiFile = Path.Combine(tempValdevanGfixProfilePath, Path.ChangeExtension(Path.GetFileName(GfixProfilePath), ".gfi"));

                    if (File.Exists(gfiFile))
                    {
                        // The extracted .gfi is renamed to newName and moved beside the extraction
                        // folder, not inside it, replacing a profile of that name. If the move
                        // fails, nothing is rewritten and the empty path is returned.
                        tempGfiFileName = Path.Combine(profilesFolder, newName + ".gfi");

                        // Copy with overwrite followed by Delete acts as a move that replaces an
                        // existing target; File.Move would throw if the target existed.
                        try
                        {
                            File.Copy(gfiFile, tempGfiFileName, true);
                            File.Delete(gfiFile);
                        }
                        catch
                        {
                            tempGfiFileName = "";
                        }

                        if (File.Exists(tempGfiFileName))
                        {
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.Load(tempGfiFileName);

                            // GetDirectoryName of the renamed .gfi is profilesFolder, so this is
                            // the extracted components folder. Every relative path in files is
                            // resolved and checked against it.
                            string currentDirectory = Path.Combine(Path.GetDirectoryName(tempGfiFileName), newName, gfiComponents);

                            // These attribute values are IDs. CreateGfixProfile compares them with
                            // the id attribute of the entries under files and names each archived
                            // component by that ID.
                            string underlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["underlay"], "file");
                            string overlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["overlay"], "file");
                            string tocTemplateFileID = GetPathFromAttributeValue(xDoc.DocumentElement["TOC"], "TocTemplate");
                            string tocOverlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["TOC"], "TocOverlayFile");
                            string tocUnderlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["TOC"], "TocUnderlayFile");
                            string coverPageOverlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["CoverPage"], "CoverPageOverlayFile");
                            string coverPageUnderlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["CoverPage"], "CoverPageUnderlayFile");
                            string coverPageFileID = GetPathFromAttributeValue(xDoc.DocumentElement["CoverPage"], "CoverPageFile");
                            string moveToPath = "";
                            try
                            {
                                if (xDoc.DocumentElement["files"].ChildNodes.Count > 0)
                                {
                                    // Finds the first entry under files with a non-empty path.
                                    // Paths ["", "", "a.pdf", "a.pdf"] give index 2 and "a.pdf".
                                    // If all paths are empty, the index stops at the last entry
                                    // and the name stays empty.
                                    int nonDefaultFileIndex = 0;
                                    string firstFileName = xDoc.DocumentElement["files"].ChildNodes[0].Attributes["path"].Value;
                                    while (firstFileName.Length == 0 && nonDefaultFileIndex < xDoc.DocumentElement["files"].ChildNodes.Count - 1)
                                    {
                                        nonDefaultFileIndex++;
                                        firstFileName = xDoc.DocumentElement["files"].ChildNodes[nonDefaultFileIndex].Attributes["path"].Value;
                                    }

                                    bool hasDuplicatedNames = false;
                                    // Only the chosen path is compared with the others, and empty
                                    // paths never count. ["", "", "a.pdf", "a.pdf"] sets the flag
                                    // at c = 3, while ["a.pdf", "b.pdf", "b.pdf"] leaves it false.
                                    for (int c = 0; c < xDoc.DocumentElement["files"].ChildNodes.Count; c++)
                                    {
                                        if (c != nonDefaultFileIndex && firstFileName == xDoc.DocumentElement["files"].ChildNodes[c].Attributes["path"].Value && xDoc.DocumentElement["files"].ChildNodes[c].Attributes["path"].Value.Length > 0)
                                        {
                                            hasDuplicatedNames = true;
                                            break;
                                        }
                                    }

                                    // Overwriting is the default. The dialog appears only when a
                                    // duplicate was found, and closing it without OK keeps
                                    // overwriting. Any answer other than Answer1 sends every
                                    // target except the TOC template through GetUniqueFilename.
                                    bool overwriteOldFiles = true;
                                    if (hasDuplicatedNames)
                                    {
                                        CustomAsk ask = new CustomAsk();
                                        if (ask.ShowDialog() == DialogResult.OK)
                                        {
                                            overwriteOldFiles = ask.Ans == CustomAsk.Answer.Answer1;
                                        }
                                    }

                                    foreach (XmlElement node in xDoc.DocumentElement["files"].ChildNodes)
                                    {
                                        string currentPath = "";
                                        // An entry whose path escapes the components folder is
                                        // skipped, so no attribute is rewritten and no file is
                                        // moved for it.
                                        if (!IsPathInsideFolder(currentDirectory, Path.Combine(currentDirectory, node.Attributes["path"].Value)))
                                        {
                                            continue;
                                        }
                                        // The extracted source is named ID plus the extension of
                                        // the stored path. Example: id "7", path "logo.pdf" gives
                                        // source $gfi_components$\7.pdf and target
                                        // $gfi_components$\logo.pdf. The attribute gets the full
                                        // target path if the source was extracted, otherwise "".
                                        // Because this is an else-if chain, an id shared by
                                        // several attributes rewrites only the first one matched.
                                        if (node.Attributes["id"].Value == underlayFileID)
                                        {
                                            currentPath = Path.Combine(Path.GetDirectoryName(tempGfiFileName), newName, gfiComponents, underlayFileID + Path.GetExtension(node.Attributes["path"].Value));
                                            moveToPath = overwriteOldFiles ? Path.Combine(currentDirectory, node.Attributes["path"].Value) : GetUniqueFilename(Path.Combine(currentDirectory, node.Attributes["path"].Value));
                                            if (File.Exists(currentPath))
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["underlay"], "file", moveToPath);
                                            }
                                            else
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["underlay"], "file", "");
                                            }
                                        }
                                        else if (node.Attributes["id"].Value == overlayFileID)
                                        {
                                            currentPath = Path.Combine(Path.GetDirectoryName(tempGfiFileName), newName, gfiComponents, overlayFileID + Path.GetExtension(node.Attributes["path"].Value));
                                            moveToPath = overwriteOldFiles ? Path.Combine(currentDirectory, node.Attributes["path"].Value) : GetUniqueFilename(Path.Combine(currentDirectory, node.Attributes["path"].Value));
                                            if (File.Exists(currentPath))
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["overlay"], "file", moveToPath);
                                            }
                                            else
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["overlay"], "file", "");
                                            }
                                        }
                                        else if (node.Attributes["id"].Value == tocTemplateFileID)
                                        {
                                            currentPath = Path.Combine(Path.GetDirectoryName(tempGfiFileName), newName, gfiComponents, tocTemplateFileID + Path.GetExtension(node.Attributes["path"].Value));
                                            // The TOC template goes to TocTemplateFolder and is
                                            // never renamed to a unique name. Its attribute keeps
                                            // only the name without extension ("report.toc" gives
                                            // "report"), which is the form CreateZip later extends
                                            // with ".toc".
                                            moveToPath = Path.Combine(TocTemplateFolder, node.Attributes["path"].Value);
                                            if (File.Exists(currentPath))
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["TOC"], "TocTemplate", Path.GetFileNameWithoutExtension(moveToPath));
                                            }
                                            else
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["TOC"], "TocTemplate", "");
                                            }
                                        }
                                        else if (node.Attributes["id"].Value == tocOverlayFileID)
                                        {
                                            currentPath = Path.Combine(Path.GetDirectoryName(tempGfiFileName), newName, gfiComponents, tocOverlayFileID + Path.GetExtension(node.Attributes["path"].Value));
                                            moveToPath = overwriteOldFiles ? Path.Combine(currentDirectory, node.Attributes["path"].Value) : GetUniqueFilename(Path.Combine(currentDirectory, node.Attributes["path"].Value));
                                            if (File.Exists(currentPath))
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["TOC"], "TocOverlayFile", moveToPath);
                                            }
                                            else
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["TOC"], "TocOverlayFile", "");
                                            }
                                        }
                                        else if (node.Attributes["id"].Value == tocUnderlayFileID)
                                        {
                                            currentPath = Path.Combine(Path.GetDirectoryName(tempGfiFileName), newName, gfiComponents, tocUnderlayFileID + Path.GetExtension(node.Attributes["path"].Value));
                                            moveToPath = overwriteOldFiles ? Path.Combine(currentDirectory, node.Attributes["path"].Value) : GetUniqueFilename(Path.Combine(currentDirectory, node.Attributes["path"].Value));
                                            if (File.Exists(currentPath))
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["TOC"], "TocUnderlayFile", moveToPath);
                                            }
                                            else
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["TOC"], "TocUnderlayFile", "");
                                            }
                                        }
                                        else if (node.Attributes["id"].Value == coverPageOverlayFileID)
                                        {
                                            currentPath = Path.Combine(Path.GetDirectoryName(tempGfiFileName), newName, gfiComponents, coverPageOverlayFileID + Path.GetExtension(node.Attributes["path"].Value));
                                            moveToPath = overwriteOldFiles ? Path.Combine(currentDirectory, node.Attributes["path"].Value) : GetUniqueFilename(Path.Combine(currentDirectory, node.Attributes["path"].Value));
                                            if (File.Exists(currentPath))
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["CoverPage"], "CoverPageOverlayFile", moveToPath);
                                            }
                                            else
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["CoverPage"], "CoverPageOverlayFile", "");
                                            }
                                        }
                                        else if (node.Attributes["id"].Value == coverPageUnderlayFileID)
                                        {
                                            currentPath = Path.Combine(Path.GetDirectoryName(tempGfiFileName), newName, gfiComponents, coverPageUnderlayFileID + Path.GetExtension(node.Attributes["path"].Value));
                                            moveToPath = overwriteOldFiles ? Path.Combine(currentDirectory, node.Attributes["path"].Value) : GetUniqueFilename(Path.Combine(currentDirectory, node.Attributes["path"].Value));
                                            if (File.Exists(currentPath))
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["CoverPage"], "CoverPageUnderlayFile", moveToPath);
                                            }
                                            else
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["CoverPage"], "CoverPageUnderlayFile", "");
                                            }
                                        }
                                        else if (node.Attributes["id"].Value == coverPageFileID)
                                        {
                                            currentPath = Path.Combine(Path.GetDirectoryName(tempGfiFileName), newName, gfiComponents, coverPageFileID + Path.GetExtension(node.Attributes["path"].Value));
                                            moveToPath = overwriteOldFiles ? Path.Combine(currentDirectory, node.Attributes["path"].Value) : GetUniqueFilename(Path.Combine(currentDirectory, node.Attributes["path"].Value));
                                            if (File.Exists(currentPath))
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["CoverPage"], "CoverPageFile", moveToPath);
                                            }
                                            else
                                            {
                                                SetValueToAttribute(xDoc.DocumentElement["CoverPage"], "CoverPageFile", "");
                                            }
                                        }

                                        // currentPath stays "" when the entry's id matches no
                                        // attribute, so nothing moves. moveToPath from an earlier
                                        // entry is used only when this entry also set currentPath.
                                        // A free target gets File.Move; an existing one is
                                        // replaced by copy and delete.
                                        if (File.Exists(currentPath) && IsPathInsideFolder(currentDirectory, currentPath))
                                        {
                                            try
                                            {
                                                if (!Directory.Exists(Path.GetDirectoryName(moveToPath)))
                                                {
                                                    Directory.CreateDirectory(Path.GetDirectoryName(moveToPath));
                                                }
                                                if (!File.Exists(moveToPath))
                                                {
                                                    File.Move(currentPath, moveToPath);
                                                }
                                                else
                                                {
                                                    File.Copy(currentPath, moveToPath, true);
                                                    File.Delete(currentPath);
                                                }
                                            }
                                            catch
                                            {

                                            }
                                        }
                                    }
                                }
                                // Writes the rewritten paths back into newName.gfi. A missing
                                // files element throws before this line, and the save is then
                                // skipped.
                                xDoc.Save(tempGfiFileName);
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }
            catch
            {

            }
            finally
            {
                try
                {
                    // Closing writes out and releases the archive opened above. Errors here are
                    // ignored so that the return still runs.
                    if (zip != null)
                    {
                        zip.Close();
                        zip.Dispose();
                    }
                }
                catch
                {

                }
            }

            // Holds the renamed .gfi path, or "" as described above.
            return tempGfiFileName;
        }

        /// <summary>
        /// Builds the archive that OpenGfixProfile reads. The .gfi at GfiPath is rewritten in place
        /// with bare file names before being archived. The archive is created before GfiPath is
        /// checked, so a missing .gfi leaves an archive with no entries.
        /// </summary>
        public static void CreateGfixProfile(string GfixProfilePath, string GfiPath)
        {
            ZipStorer zip = new ZipStorer();
            try
            {
                zip = ZipStorer.Create(GfixProfilePath, "");

                if (File.Exists(GfiPath))
                {
                    XmlDocument xDoc = new XmlDocument();

                    xDoc.Load(GfiPath);
                    string gfiComponents = "$gfi_components$";

                    // These stay "" when no entry under files carries the matching id;
                    // File.Exists("") is false, so that component is simply not archived.
                    string underlayFile = "";
                    string overlayFile = "";
                    string tocTemplate = "";
                    string tocOverlayFile = "";
                    string tocUnderlayFile = "";
                    string coverPageOverlayFile = "";
                    string coverPageUnderlayFile = "";
                    string coverPageFile = "";

                    string underlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["underlay"], "file");
                    string overlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["overlay"], "file");
                    string tocTemplateFileID = GetPathFromAttributeValue(xDoc.DocumentElement["TOC"], "TocTemplate");
                    string tocOverlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["TOC"], "TocOverlayFile");
                    string tocUnderlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["TOC"], "TocUnderlayFile");
                    string coverPageOverlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["CoverPage"], "CoverPageOverlayFile");
                    string coverPageUnderlayFileID = GetPathFromAttributeValue(xDoc.DocumentElement["CoverPage"], "CoverPageUnderlayFile");
                    string coverPageFileID = GetPathFromAttributeValue(xDoc.DocumentElement["CoverPage"], "CoverPageFile");

                    try
                    {
                        // Unlike the else-if chain in OpenGfixProfile, these are separate tests.
                        // One entry can fill several variables when attributes share an ID, and
                        // among entries with the same id the last one wins.
                        foreach (XmlElement node in xDoc.DocumentElement["files"].ChildNodes)
                        {
                            if (node.Attributes["id"].Value == underlayFileID)
                            {
                                underlayFile = node.Attributes["path"].Value;
                            }
                            if (node.Attributes["id"].Value == overlayFileID)
                            {
                                overlayFile = node.Attributes["path"].Value;
                            }
                            if (node.Attributes["id"].Value == tocTemplateFileID)
                            {
                                tocTemplate = node.Attributes["path"].Value;
                            }
                            if (node.Attributes["id"].Value == tocOverlayFileID)
                            {
                                tocOverlayFile = node.Attributes["path"].Value;
                            }
                            if (node.Attributes["id"].Value == tocUnderlayFileID)
                            {
                                tocUnderlayFile = node.Attributes["path"].Value;
                            }
                            if (node.Attributes["id"].Value == coverPageOverlayFileID)
                            {
                                coverPageOverlayFile = node.Attributes["path"].Value;
                            }
                            if (node.Attributes["id"].Value == coverPageUnderlayFileID)
                            {
                                coverPageUnderlayFile = node.Attributes["path"].Value;
                            }
                            if (node.Attributes["id"].Value == coverPageFileID)
                            {
                                coverPageFile = node.Attributes["path"].Value;
                            }
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        // Each component has its own try, so one unreadable file doesn't stop the
                        // rest. Example: id "7", path "C:\art\logo.pdf" gives entry
                        // "$gfi_components$/7.pdf".
                        if (File.Exists(underlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, underlayFile, gfiComponents + "/" + underlayFileID + Path.GetExtension(underlayFile), "");
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        if (File.Exists(overlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, overlayFile, gfiComponents + "/" + overlayFileID + Path.GetExtension(overlayFile), "");
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        if (File.Exists(tocTemplate))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, tocTemplate, gfiComponents + "/" + tocTemplateFileID + Path.GetExtension(tocTemplate), "");
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        if (File.Exists(tocOverlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, tocOverlayFile, gfiComponents + "/" + tocOverlayFileID + Path.GetExtension(tocOverlayFile), "");
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        if (File.Exists(tocUnderlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, tocUnderlayFile, gfiComponents + "/" + tocUnderlayFileID + Path.GetExtension(tocUnderlayFile), "");
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        if (File.Exists(coverPageOverlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, coverPageOverlayFile, gfiComponents + "/" + coverPageOverlayFileID + Path.GetExtension(coverPageOverlayFile), "");
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        if (File.Exists(coverPageUnderlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, coverPageUnderlayFile, gfiComponents + "/" + coverPageUnderlayFileID + Path.GetExtension(coverPageUnderlayFile), "");
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        if (File.Exists(coverPageFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, coverPageFile, gfiComponents + "/" + coverPageFileID + Path.GetExtension(coverPageFile), "");
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        // Paths become bare names ("C:\art\logo.pdf" gives "logo.pdf");
                        // OpenGfixProfile joins them back onto its components folder. An id whose
                        // path was never found becomes "".
                        foreach (XmlElement node in xDoc.DocumentElement["files"].ChildNodes)
                        {
                            if (node.Attributes["id"].Value == underlayFileID)
                            {
                                node.Attributes["path"].Value = Path.GetFileName(underlayFile);
                            }
                            if (node.Attributes["id"].Value == overlayFileID)
                            {
                                node.Attributes["path"].Value = Path.GetFileName(overlayFile);
                            }
                            if (node.Attributes["id"].Value == tocTemplateFileID)
                            {
                                node.Attributes["path"].Value = Path.GetFileName(tocTemplate);
                            }
                            if (node.Attributes["id"].Value == tocOverlayFileID)
                            {
                                node.Attributes["path"].Value = Path.GetFileName(tocOverlayFile);
                            }
                            if (node.Attributes["id"].Value == tocUnderlayFileID)
                            {
                                node.Attributes["path"].Value = Path.GetFileName(tocUnderlayFile);
                            }
                            if (node.Attributes["id"].Value == coverPageOverlayFileID)
                            {
                                node.Attributes["path"].Value = Path.GetFileName(coverPageOverlayFile);
                            }
                            if (node.Attributes["id"].Value == coverPageUnderlayFileID)
                            {
                                node.Attributes["path"].Value = Path.GetFileName(coverPageUnderlayFile);
                            }
                            if (node.Attributes["id"].Value == coverPageFileID)
                            {
                                node.Attributes["path"].Value = Path.GetFileName(coverPageFile);
                            }
                        }
                        // This overwrites the source .gfi. It must come before the AddFile below
                        // so that the archived copy holds the bare names.
                        xDoc.Save(GfiPath);
                    }
                    catch
                    {

                    }

                    if (File.Exists(GfiPath))
                    {
                        // The root entry is named after the archive with ".gfi", the name
                        // OpenGfixProfile looks for.
                        zip.AddFile(ZipStorer.Compression.Store, GfiPath, Path.ChangeExtension(Path.GetFileName(GfixProfilePath), ".gfi"), "");
                    }
                }
            }
            catch
            {

            }
            finally
            {
                try
                {
                    if (zip != null)
                    {
                        zip.Close();
                        zip.Dispose();
                    }
                }
                catch
                {


                }
            }
        }

        /// <summary>
        /// Packs the .gfi at GfiPath (after variable replacement), its components and the file at
        /// FilePath into ZipPath. The source .gfi is not changed, because the edited XML is saved
        /// to a temporary file. Components are stored by their own file names, not by ID. The
        /// extension passed to both variable methods has its dot trimmed: ".pdf" gives "pdf".
        /// </summary>
        public static void CreateZip(string ZipPath, string GfiPath, string FilePath, string FilenameInZip, MailItem email, Folder currentFolder, ProcessingSettings settings, string pdfFilePath)
        {
            ZipStorer zip = new ZipStorer();
            try
            {
                zip = ZipStorer.Create(ZipPath, "");

                if (File.Exists(GfiPath))
                {
                    XmlDocument xDoc = new XmlDocument();

                    xDoc.Load(GfiPath);
                    // Replacement runs before any attribute is read, so replaced values are the
                    // paths that get archived.
                    ReplaceVariablesWithinLANDETROProfile(xDoc.DocumentElement, null, email, currentFolder, settings, pdfFilePath, Path.GetExtension(FilePath).Trim('.'));
                    string gfiComponents = "$gfi_components$";
                    try
                    {
                        // Each component is added if it exists, and then its attribute is cut to
                        // the bare file name whether or not it was found. Example:
                        // "C:\art\logo.pdf" gives entry "$gfi_components$/logo.pdf" and attribute
                        // "logo.pdf".
                        string underlayFile = GetPathFromAttributeValue(xDoc.DocumentElement["underlay"], "file");
                        if (File.Exists(underlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, underlayFile, gfiComponents + "/" + Path.GetFileName(underlayFile), "");
                        }
                        SetValueToAttribute(xDoc.DocumentElement["underlay"], "file", Path.GetFileName(underlayFile));
                    }
                    catch
                    {

                    }

                    try
                    {
                        string overlayFile = GetPathFromAttributeValue(xDoc.DocumentElement["overlay"], "file");
                        if (File.Exists(overlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, overlayFile, gfiComponents + "/" + Path.GetFileName(overlayFile), "");
                        }
                        SetValueToAttribute(xDoc.DocumentElement["overlay"], "file", Path.GetFileName(overlayFile));
                    }
                    catch
                    {

                    }

                    try
                    {
                        // TocTemplateFolder is joined by string concatenation, so it must end with
                        // a separator. "Standard" becomes TocTemplateFolder + "Standard.toc";
                        // "Standard.toc" is not extended again. The attribute then holds
                        // "Standard.toc".
                        string tocTemplate = TocTemplateFolder + GetPathFromAttributeValue(xDoc.DocumentElement["TOC"], "TocTemplate") + (GetPathFromAttributeValue(xDoc.DocumentElement["TOC"], "TocTemplate").EndsWith(".toc") ? "" : ".toc");
                        if (File.Exists(tocTemplate))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, tocTemplate, gfiComponents + "/" + Path.GetFileName(tocTemplate), "");
                        }
                        SetValueToAttribute(xDoc.DocumentElement["TOC"], "TocTemplate", Path.GetFileName(tocTemplate));
                    }
                    catch
                    {

                    }

                    try
                    {
                        string tocOverlayFile = GetPathFromAttributeValue(xDoc.DocumentElement["TOC"], "TocOverlayFile");
                        if (File.Exists(tocOverlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, tocOverlayFile, gfiComponents + "/" + Path.GetFileName(tocOverlayFile), "");
                        }
                        SetValueToAttribute(xDoc.DocumentElement["TOC"], "TocOverlayFile", Path.GetFileName(tocOverlayFile));
                    }
                    catch
                    {

                    }

                    try
                    {
                        string tocUnderlayFile = GetPathFromAttributeValue(xDoc.DocumentElement["TOC"], "TocUnderlayFile");
                        if (File.Exists(tocUnderlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, tocUnderlayFile, gfiComponents + "/" + Path.GetFileName(tocUnderlayFile), "");
                        }
                        SetValueToAttribute(xDoc.DocumentElement["TOC"], "TocUnderlayFile", Path.GetFileName(tocUnderlayFile));
                    }
                    catch
                    {

                    }

                    try
                    {
                        string coverPageOverlayFile = GetPathFromAttributeValue(xDoc.DocumentElement["CoverPage"], "CoverPageOverlayFile");
                        if (File.Exists(coverPageOverlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, coverPageOverlayFile, gfiComponents + "/" + Path.GetFileName(coverPageOverlayFile), "");
                        }
                        SetValueToAttribute(xDoc.DocumentElement["CoverPage"], "CoverPageOverlayFile", Path.GetFileName(coverPageOverlayFile));
                    }
                    catch
                    {

                    }

                    try
                    {
                        string coverPageUnderlayFile = GetPathFromAttributeValue(xDoc.DocumentElement["CoverPage"], "CoverPageUnderlayFile");
                        if (File.Exists(coverPageUnderlayFile))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, coverPageUnderlayFile, gfiComponents + "/" + Path.GetFileName(coverPageUnderlayFile), "");
                        }
                        SetValueToAttribute(xDoc.DocumentElement["CoverPage"], "CoverPageUnderlayFile", Path.GetFileName(coverPageUnderlayFile));
                    }
                    catch
                    {

                    }

                    try
                    {
                        string coverPageFile = GetPathFromAttributeValue(xDoc.DocumentElement["CoverPage"], "CoverPageFile");
                        if (File.Exists(coverPageFile))
                        {
                            // The cover page is loaded with Aspose.Words and the variables are
                            // replaced in memory, so the original file stays unchanged. If
                            // GetVariablesAndValues throws, the dictionary stays empty and the
                            // copy is saved without replacements.
                            Aspose.Words.Document template = new Aspose.Words.Document(coverPageFile);
                            Dictionary<string, string> replacements = new Dictionary<string, string>();
                            try
                            {
                                replacements = GetVariablesAndValues(null, email, currentFolder, settings, pdfFilePath, Path.GetExtension(FilePath).Trim('.'));
                            }
                            catch
                            {

                            }
                            foreach (KeyValuePair<string, string> keyValue in replacements)
                            {
                                // Null values are replaced by "", so the matching placeholders are
                                // removed.
                                string value = keyValue.Value == null ? "" : keyValue.Value;
                                template.Range.Replace(keyValue.Key, value, false, false);
                            }
                            // The extension is changed to the cover page's own so that Save picks
                            // the matching format. The file from GetTempFileName and this temporary
                            // copy are deleted once the copy is archived.
                            string tmpFile = Path.GetTempFileName();
                            string tmpPath = Path.ChangeExtension(tmpFile, Path.GetExtension(coverPageFile));
                            try
                            {
                                template.Save(tmpPath);
                            }
                            catch
                            {
                            }
                            // The filled copy is stored under the original cover page's file name,
                            // matching the bare name written into CoverPageFile.
                            zip.AddFile(ZipStorer.Compression.Store, tmpPath, gfiComponents + "/" + Path.GetFileName(coverPageFile), "");
                            File.Delete(tmpPath);
                            File.Delete(tmpFile);
                        }
                        SetValueToAttribute(xDoc.DocumentElement["CoverPage"], "CoverPageFile", Path.GetFileName(coverPageFile));
                    }
                    catch
                    {

                    }

                    {
                        // The edited XML is saved under a temporary name with ".gfi" and stored at
                        // the root under GfiPath's file name. This block has no try of its own, so
                        // a failure here jumps to the outer catch and FilePath is not added.
                        string tmpFile = Path.GetTempFileName();
                        string tmpPath = Path.ChangeExtension(tmpFile, ".gfi");
                        xDoc.Save(tmpPath);
                        if (File.Exists(tmpPath))
                        {
                            zip.AddFile(ZipStorer.Compression.Store, tmpPath, Path.GetFileName(GfiPath), "");
                            try
                            {
                                File.Delete(tmpPath);
                                File.Delete(tmpFile);
                            }
                            catch
                            { }
                        }
                    }
                }

                // FilePath is added under FilenameInZip even when no .gfi exists.
                if (File.Exists(FilePath))
                {
                    zip.AddFile(ZipStorer.Compression.Store, FilePath, FilenameInZip, "");
                }
            }
            catch
            {

            }
            finally
            {
                try
                {
                    if (zip != null)
                    {
                        zip.Close();
                        zip.Dispose();
                    }
                }
                catch
                {


                }
            }
        }

        /// <summary>
        /// Returns the bookmark for folder directly below existingBookmark and adds it if missing.
        /// Example: existing "Inbox" with children ["Sent"]. Folder "Sent" returns that child;
        /// folder "Drafts" appends and returns a new child. Only direct children are searched, and
        /// the first match wins. When existingBookmark is bookMarkTree itself and is named folder,
        /// neither branch runs and an unattached new Bookmark is returned.
        /// </summary>
        private static Bookmark CreateBookmarkForMessage(string folder, Bookmark existingBookmark)
        {
            Bookmark newBookmark = new Bookmark();

            if (existingBookmark.Name == folder && existingBookmark != bookMarkTree)
            {
                newBookmark = existingBookmark;
            }
            else if (existingBookmark.Name != folder)
            {
                if (existingBookmark.Children.Count == 0)
                {
                    newBookmark = new Bookmark(folder, "", new List<Bookmark>());
                    existingBookmark.Children.Add(newBookmark);
                }
                else
                {
                    bool folderExistInBookmark = false;
                    foreach (Bookmark childBookmark in existingBookmark.Children)
                    {
                        if (childBookmark.Name == folder)
                        {
                            newBookmark = childBookmark;
                            folderExistInBookmark = true;
                            break;
                        }
                    }
                    if (!folderExistInBookmark)
                    {
                        newBookmark = new Bookmark(folder, "", new List<Bookmark>());
                        existingBookmark.Children.Add(newBookmark);
                    }
                }
            }

            return newBookmark;
        }

        /// <summary>
        /// Tells whether path resolves to baseFolder or lies below it. Both are made absolute
        /// first, so relative paths depend on the current directory and ".." is resolved.
        /// "C:\P\A\..\B" counts as outside "C:\P\A".
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string path)
        {
            // An empty base means the current directory. Trimming makes "C:\P\A\" and "C:\P\A"
            // compare equal; a root "C:\" becomes "C:", and the prefix "C:\" still works.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The comparison ignores case. The separator appended to the base keeps a sibling such
            // as "C:\P\AB\x" from counting as inside "C:\P\A".
            return string.Equals(fullPath, fullBase, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
