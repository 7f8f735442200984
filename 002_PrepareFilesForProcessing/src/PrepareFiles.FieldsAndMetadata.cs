/*
 * Holds the shared static state of the PrepareFiles class and defines Metadata, a record of
 * labelled text fields describing one converted file and the message it came from, together with
 * its conversion to and from XML attributes. Each Metadata starts with every field holding a fixed
 * upper-case label and an empty value. The readers then overwrite values from same-named XML
 * attributes, while the writers emit the values under attribute names that mostly match the
 * property names rather than the labels. GetMetadatasFromXml and SaveMetadataToXml handle a
 * container of META child elements, one per file, whereas GetCmdParamsFromXml and
 * SaveCmdParamsToXml put one record's attributes directly on a single element. Day2, Month2 and
 * Year2 are never written out; only GetMetadatasFromXml rebuilds them from Day, Month and Year, so
 * a record read back by GetCmdParamsFromXml leaves them empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Aspose.Words;
using Aspose.Cells;
using Aspose.Email.Mail;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml.Schema;
using System.Security.Cryptography;
using Microsoft.Win32;
using Redemption;

namespace PrepareFilesForProcessing
{
    public partial class PrepareFiles
    {
        #region Variables

        static Microsoft.Office.Interop.Outlook._Application outlookApp = null;
        static string destinationFolder = "";
        static string destinationFilename = "";
        static bool overrideFilename = false;

        /// <summary>
        /// Verbatim string, so the backslashes stay literal registry path separators; it is a
        /// subkey path only and names no hive.
        /// </summary>
        static string registryKey = @"Software\GalviVel\EmailsArchiver";
        static Bookmark bookMarkTree = new Bookmark();

        static string settingsFolderPath = "";
        /// <summary>
        /// Evaluated once when the class is first initialised: the machine-wide application data
        /// folder with EmailArchiver and Uploads appended. Path.Combine only builds the string; it
        /// does not create any folder.
        /// </summary>
        static string tempUploadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EmailArchiver", "Uploads");
        public static string TocTemplateFolder = "";
        #endregion

        #region Helper Methods

        /// <summary>
        /// One list shared by all callers for the lifetime of the process. List&lt;T&gt; does not
        /// synchronise access itself, so concurrent writers must coordinate through a lock.
        /// </summary>
        public static List<Metadata> attMetas = new List<Metadata>();

        /// <summary>
        /// Plain object with no state of its own, suited only to serve as a lock target; being
        /// public and static, any lock taken on it is process-wide across all PrepareFiles callers.
        /// </summary>
        public static object syncLock = new object();
        /// <summary>
        /// These counters start at zero when the type is initialised and are static, so values
        /// carry over between runs within one process unless code resets them.
        /// </summary>
        static int attCopiedLocal = 0;
        static int msgCopiedLocal = 0;
        static int mergedFiles = 0;

        static bool deleteWithConfirmation = false;
        static int deletedWithConfirmation = 0;
        #endregion
    }

    /// <summary>
    /// Generic mutable pair; Metadata uses it with string for both type arguments, so each field
    /// carries a label in KeyID alongside its value.
    /// </summary>
    public class KeyVal<Key, Val>
    {
        /// <summary>
        /// Leaves KeyID and Value at their type defaults, which is null for reference types such as
        /// string.
        /// </summary>
        public KeyVal() { }
        public KeyVal(Key key, Val val)
        {
            this.KeyID = key;
            this.Value = val;
        }

        public Key KeyID { get; set; }
        public Val Value { get; set; }
    }

    /// <summary>
    /// One file's descriptive record. After construction every property is a non-null label/value
    /// pair, so callers can read .Value without first checking the pair itself.
    /// </summary>
    public class Metadata
    {

        #region Class Fields

        /// <summary>
        /// Metadata Conversion Profile
        /// </summary>
        public KeyVal<string, string> ConversionProfile { get; set; }

        /// <summary>
        /// Pdf file path
        /// </summary>
        public KeyVal<string, string> Path { get; set; }

        /// <summary>
        /// Pdf file name
        /// </summary>
        public KeyVal<string, string> FileName { get; set; }

        /// <summary>
        /// Pdf file type - MESSAGE/ATTACHMENT
        /// </summary>
        public KeyVal<string, string> FileType { get; set; }

        /// <summary>
        /// Pdf file original extension
        /// </summary>
        public KeyVal<string, string> Extension { get; set; }

        /// <summary>
        /// Pdf file counter value
        /// </summary>
        public KeyVal<string, string> Counter { get; set; }

        /// <summary>
        /// Message date
        /// </summary>
        public KeyVal<string, string> MessageDate { get; set; }

        /// <summary>
        /// Message time
        /// </summary>
        public KeyVal<string, string> MessageTime { get; set; }

        /// <summary>
        /// Message Day
        /// </summary>
        public KeyVal<string, string> Day { get; set; }

        /// <summary>
        /// Message Day (2 chars)
        /// </summary>
        public KeyVal<string, string> Day2 { get; set; }

        /// <summary>
        /// Message Month
        /// </summary>
        public KeyVal<string, string> Month { get; set; }

        /// <summary>
        /// Message Month (2 chars)
        /// </summary>
        public KeyVal<string, string> Month2 { get; set; }

        /// <summary>
        /// Message Year
        /// </summary>
        public KeyVal<string, string> Year { get; set; }

        /// <summary>
        /// Message Year (2 chars)
        /// </summary>
        public KeyVal<string, string> Year2 { get; set; }

        /// <summary>
        /// Message subject
        /// </summary>
        public KeyVal<string, string> Subject { get; set; }

        /// <summary>
        /// Message From
        /// </summary>
        public KeyVal<string, string> From { get; set; }

        /// <summary>
        /// Message to all
        /// </summary>
        public KeyVal<string, string> ToAll { get; set; }

        /// <summary>
        /// Message to first
        /// </summary>
        public KeyVal<string, string> ToFirst { get; set; }

        /// <summary>
        /// Outlook folder name
        /// </summary>
        public KeyVal<string, string> OLName { get; set; }

        /// <summary>
        /// Outlook folder path
        /// </summary>
        public KeyVal<string, string> OLPath { get; set; }

        /// <summary>
        /// Outlook folder User Label in EAConsole
        /// </summary>
        public KeyVal<string, string> OLUser { get; set; }

        /// <summary>
        /// Thread ID
        /// </summary>
        public KeyVal<string, string> ThreadID { get; set; }

        /// <summary>
        /// Message ID
        /// </summary>
        public KeyVal<string, string> MessageID { get; set; }

        /// <summary>
        /// Parent thread ID
        /// </summary>
        public KeyVal<string, string> ParentThreadID { get; set; }

        /// <summary>
        /// Parent message ID
        /// </summary>
        public KeyVal<string, string> ParentMessageID { get; set; }

        /// <summary>
        /// Message Attachment Count
        /// </summary>
        public KeyVal<string, string> AttachmentCount { get; set; }

        /// <summary>
        /// Message Attachment Names separated by |.|;
        /// </summary>
        public KeyVal<string, string> AttachmentNames { get; set; }

        /// <summary>
        /// User name field, labelled USERNAME and stored under the Username XML attribute; like the
        /// others, it starts with an empty value.
        /// </summary>
        public KeyVal<string, string> Username { get; set; }
        
        #endregion

        /// <summary>
        /// Gives every field its display label and an empty value. The labels are upper-case and
        /// may contain spaces, so they differ from the XML attribute names the methods below use;
        /// for example, ToAll is labelled "TO ALL" but written as the ToAll attribute.
        /// </summary>
        public Metadata()
        {
            ConversionProfile = new KeyVal<string, string>("CONVERSION PROFILE", "");
            Path = new KeyVal<string, string>("PATH", "");
            FileName = new KeyVal<string, string>("FILENAME", "");
            FileType = new KeyVal<string, string>("FILETYPE", "");
            // Extension's label is TYPE and its XML attribute is Type, not Extension; keep the
            // readers and writers in step when renaming.
            Extension = new KeyVal<string, string>("TYPE", "");
            Counter = new KeyVal<string, string>("COUNTER", "");
            MessageDate = new KeyVal<string, string>("MESSAGE DATE", "");
            MessageTime = new KeyVal<string, string>("MESSAGE TIME", "");
            Day = new KeyVal<string, string>("DAY", "");
            // Day2, Month2 and Year2 also start empty and stay so unless GetMetadatasFromXml
            // derives them; neither writer method stores them.
            Day2 = new KeyVal<string, string>("DAY2", "");
            Month = new KeyVal<string, string>("MONTH", "");
            Month2 = new KeyVal<string, string>("MONTH2", "");
            Year = new KeyVal<string, string>("YEAR", "");
            Year2 = new KeyVal<string, string>("YEAR2", "");
            Subject = new KeyVal<string, string>("SUBJECT", "");
            From = new KeyVal<string, string>("FROM", "");
            ToAll = new KeyVal<string, string>("TO ALL", "");
            ToFirst = new KeyVal<string, string>("TO FIRST", "");
            OLName = new KeyVal<string, string>("OL NAME", "");
            OLPath = new KeyVal<string, string>("OL PATH", "");
            OLUser = new KeyVal<string, string>("OL USER", "");
            ThreadID = new KeyVal<string, string>("THREAD ID", "");
            MessageID = new KeyVal<string, string>("MESSAGE ID", "");
            ParentThreadID = new KeyVal<string, string>("PARENT THREAD ID", "");
            ParentMessageID = new KeyVal<string, string>("PARENT MESSAGE ID", "");
            AttachmentCount = new KeyVal<string, string>("ATTACHMENT COUNT", "");
            AttachmentNames = new KeyVal<string, string>("ATTACHMENT NAMES", "");
            Username = new KeyVal<string, string>("USERNAME", "");
        }

        /// <summary>
        /// Get a list of metadatas from the Metadatas XmlElement
        /// </summary>
        /// <param name="metadatas"></param>
        /// <returns></returns>
        public static List<Metadata> GetMetadatasFromXml(XmlElement metadatas)
        {
            // Always returned, so a null container or one with no children yields an empty list,
            // never null.
            List<Metadata> listMeta = new List<Metadata>();

            if (metadatas != null)
            {
                // Each child is treated as one record, and the foreach casts every child node to
                // XmlElement, so the container is expected to hold only elements.
                foreach (XmlElement meta in metadatas.ChildNodes)
                {
                    // A fresh record for each child means an attribute missing from this element
                    // keeps the constructor's empty value, never a value carried over from the
                    // previous element.
                    Metadata met = new Metadata();

                    // Any exception while reading this element skips the Add below, so the partly
                    // filled record is dropped and the loop moves on to the next child.
                    try
                    {
                        // Every attribute follows the same pattern: it is read only when present,
                        // and a null value is replaced by an empty string so the field stays
                        // non-null.
                        if (meta.HasAttribute("Path")) { met.Path.Value = meta.Attributes["Path"].Value; if (met.Path.Value == null) { met.Path.Value = ""; } }
                        if (meta.HasAttribute("FileName")) { met.FileName.Value = meta.Attributes["FileName"].Value; if (met.FileName.Value == null) { met.FileName.Value = ""; } }
                        if (meta.HasAttribute("Type")) { met.Extension.Value = meta.Attributes["Type"].Value; if (met.Extension.Value == null) { met.Extension.Value = ""; } }
                        if (meta.HasAttribute("FileType")) { met.FileType.Value = meta.Attributes["FileType"].Value; if (met.FileType.Value == null) { met.FileType.Value = ""; } }
                        if (meta.HasAttribute("MessageDate")) { met.MessageDate.Value = meta.Attributes["MessageDate"].Value; if (met.MessageDate.Value == null) { met.MessageDate.Value = ""; } }
                        if (meta.HasAttribute("MessageTime")) { met.MessageTime.Value = meta.Attributes["MessageTime"].Value; if (met.MessageTime.Value == null) { met.MessageTime.Value = ""; } }
                        // Day2 is derived here rather than stored in the XML. A one-character day
                        // is left-padded, so "7" becomes "07" and "12" stays "12". An empty day
                        // stays empty, and anything longer than two characters also gets a leading
                        // zero, so "123" becomes "0123".
                        if (meta.HasAttribute("Day")) { met.Day.Value = meta.Attributes["Day"].Value; if (met.Day.Value == null) { met.Day.Value = ""; met.Day2.Value = ""; } else { met.Day2.Value = met.Day.Value.Length == 2 || met.Day.Value.Length == 0 ? met.Day.Value : "0" + met.Day.Value; } }
                        // Month2 uses the same padding rule as Day2: "3" becomes "03" and "11"
                        // stays "11".
                        if (meta.HasAttribute("Month")) { met.Month.Value = meta.Attributes["Month"].Value; if (met.Month.Value == null) { met.Month.Value = ""; met.Month2.Value = ""; } else { met.Month2.Value = met.Month.Value.Length == 2 || met.Month.Value.Length == 0 ? met.Month.Value : "0" + met.Month.Value; } }
                        // Year2 keeps a two-character year and otherwise drops the first two
                        // characters, so "2019" gives "19" and "201" gives "1". An empty year
                        // gives an empty Year2, while a one-character year makes Substring throw,
                        // and the catch then drops the whole record.
                        if (meta.HasAttribute("Year")) { met.Year.Value = meta.Attributes["Year"].Value; if (met.Year.Value == null) { met.Year.Value = ""; met.Year2.Value = ""; } else { met.Year2.Value = met.Year.Value.Length == 2 ? met.Year.Value : (met.Year.Value.Length > 0 ? met.Year.Value.Substring(2) : ""); } }
                        if (meta.HasAttribute("Subject")) { met.Subject.Value = meta.Attributes["Subject"].Value; if (met.Subject.Value == null) { met.Subject.Value = ""; } }
                        if (meta.HasAttribute("From")) { met.From.Value = meta.Attributes["From"].Value; if (met.From.Value == null) { met.From.Value = ""; } }
                        if (meta.HasAttribute("ToAll")) { met.ToAll.Value = meta.Attributes["ToAll"].Value; if (met.ToAll.Value == null) { met.ToAll.Value = ""; } }
                        if (meta.HasAttribute("ToFirst")) { met.ToFirst.Value = meta.Attributes["ToFirst"].Value; if (met.ToFirst.Value == null) { met.ToFirst.Value = ""; } }
                        if (meta.HasAttribute("OLName")) { met.OLName.Value = meta.Attributes["OLName"].Value; if (met.OLName.Value == null) { met.OLName.Value = ""; } }
                        if (meta.HasAttribute("OLPath")) { met.OLPath.Value = meta.Attributes["OLPath"].Value; if (met.OLPath.Value == null) { met.OLPath.Value = ""; } }
                        if (meta.HasAttribute("OLUser")) { met.OLUser.Value = meta.Attributes["OLUser"].Value; if (met.OLUser.Value == null) { met.OLUser.Value = ""; } }
                        if (meta.HasAttribute("ThreadID")) { met.ThreadID.Value = meta.Attributes["ThreadID"].Value; if (met.ThreadID.Value == null) { met.ThreadID.Value = ""; } }
                        if (meta.HasAttribute("MessageID")) { met.MessageID.Value = meta.Attributes["MessageID"].Value; if (met.MessageID.Value == null) { met.MessageID.Value = ""; } }
                        if (meta.HasAttribute("ParentThreadID")) { met.ParentThreadID.Value = meta.Attributes["ParentThreadID"].Value; if (met.ParentThreadID.Value == null) { met.ParentThreadID.Value = ""; } }
                        if (meta.HasAttribute("ParentMessageID")) { met.ParentMessageID.Value = meta.Attributes["ParentMessageID"].Value; if (met.ParentMessageID.Value == null) { met.ParentMessageID.Value = ""; } }
                        if (meta.HasAttribute("Counter")) { met.Counter.Value = meta.Attributes["Counter"].Value; if (met.Counter.Value == null) { met.Counter.Value = ""; } }
                        if (meta.HasAttribute("AttachmentCount")) { met.AttachmentCount.Value = meta.Attributes["AttachmentCount"].Value; if (met.AttachmentCount.Value == null) { met.AttachmentCount.Value = ""; } }
                        if (meta.HasAttribute("AttachmentNames")) { met.AttachmentNames.Value = meta.Attributes["AttachmentNames"].Value; if (met.AttachmentNames.Value == null) { met.AttachmentNames.Value = ""; } }
                        // Here a null ConversionProfile becomes an empty string, whereas
                        // GetCmdParamsFromXml turns it into "default".
                        if (meta.HasAttribute("ConversionProfile")) { met.ConversionProfile.Value = meta.Attributes["ConversionProfile"].Value; if (met.ConversionProfile.Value == null) { met.ConversionProfile.Value = ""; } }
                        if (meta.HasAttribute("Username")) { met.Username.Value = meta.Attributes["Username"].Value; if (met.Username.Value == null) { met.Username.Value = ""; } }
                        // Reached only when every attribute read above succeeded; the list keeps
                        // the order of the child elements.
                        listMeta.Add(met);
                    }
                    catch { }
                }
            }

            return listMeta;
        }

        /// <summary>
        /// Save the metadatas to the Metadatas XmlElement
        /// </summary>
        /// <param name="xd"></param>
        /// <param name="metadatas"></param>
        /// <param name="metas"></param>
        /// <returns></returns>
        public static XmlElement SaveMetadataToXml(XmlDocument xd, XmlElement metadatas, List<Metadata> metas)
        {
            // Reused across iterations; each pass assigns meta a new element before touching it.
            XmlElement meta;
            XmlAttribute attribute;

            // A null list throws here, outside the per-item try, so that exception reaches the
            // caller.
            foreach (Metadata metaData in metas)
            {
                try
                {
                    // All 25 attributes are set on a detached META element, which is added to the
                    // container only at the end, so a record that throws part way leaves no
                    // partial element behind.
                    meta = xd.CreateElement("META");
                    attribute = xd.CreateAttribute("Path"); attribute.Value = metaData.Path.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("FileName"); attribute.Value = metaData.FileName.Value; meta.Attributes.Append(attribute);
                    // Extension is written under Type, which is the name both readers look for.
                    attribute = xd.CreateAttribute("Type"); attribute.Value = metaData.Extension.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("FileType"); attribute.Value = metaData.FileType.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("MessageDate"); attribute.Value = metaData.MessageDate.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("MessageTime"); attribute.Value = metaData.MessageTime.Value; meta.Attributes.Append(attribute);
                    // Only Day, Month and Year are written; their two-character forms are rebuilt
                    // on reading, so the output never contains Day2, Month2 or Year2.
                    attribute = xd.CreateAttribute("Day"); attribute.Value = metaData.Day.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("Month"); attribute.Value = metaData.Month.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("Year"); attribute.Value = metaData.Year.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("Subject"); attribute.Value = metaData.Subject.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("From"); attribute.Value = metaData.From.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("ToAll"); attribute.Value = metaData.ToAll.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("ToFirst"); attribute.Value = metaData.ToFirst.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("OLName"); attribute.Value = metaData.OLName.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("OLPath"); attribute.Value = metaData.OLPath.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("OLUser"); attribute.Value = metaData.OLUser.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("ThreadID"); attribute.Value = metaData.ThreadID.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("MessageID"); attribute.Value = metaData.MessageID.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("ParentThreadID"); attribute.Value = metaData.ParentThreadID.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("ParentMessageID"); attribute.Value = metaData.ParentMessageID.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("Counter"); attribute.Value = metaData.Counter.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("AttachmentCount"); attribute.Value = metaData.AttachmentCount.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("AttachmentNames"); attribute.Value = metaData.AttachmentNames.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("ConversionProfile"); attribute.Value = metaData.ConversionProfile.Value; meta.Attributes.Append(attribute);
                    attribute = xd.CreateAttribute("Username"); attribute.Value = metaData.Username.Value; meta.Attributes.Append(attribute);
                    // Appends after any existing children, so calling this twice with the same
                    // list duplicates every META element.
                    metadatas.AppendChild(meta);
                }
                catch { }
            }

            // Returns the same container it was given, now holding the new children, so callers
            // may chain the call or ignore the result.
            return metadatas;
        }

        /// <summary>
        /// Save command line parameters to Metadatas XmlElement
        /// </summary>
        /// <param name="xd"></param>
        /// <param name="cmdParamEl"></param>
        /// <param name="meta"></param>
        /// <returns></returns>
        public static XmlElement SaveCmdParamsToXml(XmlDocument xd, XmlElement cmdParamEl, Metadata meta)
        {
            // A single try covers all attributes, so a failure part way leaves the attributes
            // already appended on cmdParamEl in place, and the element is still returned.
            try
            {
                XmlAttribute attribute;

                // Attributes go straight onto cmdParamEl rather than onto a new child, with the
                // same names as SaveMetadataToXml so GetCmdParamsFromXml can read them back. If
                // cmdParamEl already has an attribute of the same name, Append replaces it, so
                // repeated calls update the element instead of duplicating attributes.
                attribute = xd.CreateAttribute("Path"); attribute.Value = meta.Path.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("FileName"); attribute.Value = meta.FileName.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("Type"); attribute.Value = meta.Extension.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("FileType"); attribute.Value = meta.FileType.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("MessageDate"); attribute.Value = meta.MessageDate.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("MessageTime"); attribute.Value = meta.MessageTime.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("Day"); attribute.Value = meta.Day.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("Month"); attribute.Value = meta.Month.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("Year"); attribute.Value = meta.Year.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("Subject"); attribute.Value = meta.Subject.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("From"); attribute.Value = meta.From.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("ToAll"); attribute.Value = meta.ToAll.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("ToFirst"); attribute.Value = meta.ToFirst.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("OLName"); attribute.Value = meta.OLName.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("OLPath"); attribute.Value = meta.OLPath.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("OLUser"); attribute.Value = meta.OLUser.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("ThreadID"); attribute.Value = meta.ThreadID.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("MessageID"); attribute.Value = meta.MessageID.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("ParentThreadID"); attribute.Value = meta.ParentThreadID.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("ParentMessageID"); attribute.Value = meta.ParentMessageID.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("Counter"); attribute.Value = meta.Counter.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("AttachmentCount"); attribute.Value = meta.AttachmentCount.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("AttachmentNames"); attribute.Value = meta.AttachmentNames.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("ConversionProfile"); attribute.Value = meta.ConversionProfile.Value; cmdParamEl.Attributes.Append(attribute);
                attribute = xd.CreateAttribute("Username"); attribute.Value = meta.Username.Value; cmdParamEl.Attributes.Append(attribute);
            }
            catch { }

            // Returned even after a failure, so the result alone does not show whether every
            // attribute was written.
            return cmdParamEl;
        }

        /// <summary>
        /// Get the command line parameters from Metadatas XmlElement
        /// </summary>
        /// <param name="metaEl"></param>
        /// <returns></returns>
        public static Metadata GetCmdParamsFromXml(XmlElement metaEl)
        {
            // Created before the null check, so a null metaEl yields a record with every value
            // empty rather than null.
            Metadata met = new Metadata();

            if (metaEl != null)
            {
                // An exception here does not discard the record, as the list reader does: fields
                // read before the failure keep their values and the rest stay empty.
                try
                {
                    if (metaEl.HasAttribute("Path")) { met.Path.Value = metaEl.Attributes["Path"].Value; if (met.Path.Value == null) { met.Path.Value = ""; } }
                    if (metaEl.HasAttribute("FileName")) { met.FileName.Value = metaEl.Attributes["FileName"].Value; if (met.FileName.Value == null) { met.FileName.Value = ""; } }
                    if (metaEl.HasAttribute("Type")) { met.Extension.Value = metaEl.Attributes["Type"].Value; if (met.Extension.Value == null) { met.Extension.Value = ""; } }
                    if (metaEl.HasAttribute("FileType")) { met.FileType.Value = metaEl.Attributes["FileType"].Value; if (met.FileType.Value == null) { met.FileType.Value = ""; } }
                    if (metaEl.HasAttribute("MessageDate")) { met.MessageDate.Value = metaEl.Attributes["MessageDate"].Value; if (met.MessageDate.Value == null) { met.MessageDate.Value = ""; } }
                    if (metaEl.HasAttribute("MessageTime")) { met.MessageTime.Value = metaEl.Attributes["MessageTime"].Value; if (met.MessageTime.Value == null) { met.MessageTime.Value = ""; } }
                    // Day, Month and Year are copied as they are; Day2, Month2 and Year2 are not
                    // derived here and remain empty.
                    if (metaEl.HasAttribute("Day")) { met.Day.Value = metaEl.Attributes["Day"].Value; if (met.Day.Value == null) { met.Day.Value = ""; } }
                    if (metaEl.HasAttribute("Month")) { met.Month.Value = metaEl.Attributes["Month"].Value; if (met.Month.Value == null) { met.Month.Value = ""; } }
                    if (metaEl.HasAttribute("Year")) { met.Year.Value = metaEl.Attributes["Year"].Value; if (met.Year.Value == null) { met.Year.Value = ""; } }
                    if (metaEl.HasAttribute("Subject")) { met.Subject.Value = metaEl.Attributes["Subject"].Value; if (met.Subject.Value == null) { met.Subject.Value = ""; } }
                    if (metaEl.HasAttribute("From")) { met.From.Value = metaEl.Attributes["From"].Value; if (met.From.Value == null) { met.From.Value = ""; } }
                    if (metaEl.HasAttribute("ToAll")) { met.ToAll.Value = metaEl.Attributes["ToAll"].Value; if (met.ToAll.Value == null) { met.ToAll.Value = ""; } }
                    if (metaEl.HasAttribute("ToFirst")) { met.ToFirst.Value = metaEl.Attributes["ToFirst"].Value; if (met.ToFirst.Value == null) { met.ToFirst.Value = ""; } }
                    if (metaEl.HasAttribute("OLName")) { met.OLName.Value = metaEl.Attributes["OLName"].Value; if (met.OLName.Value == null) { met.OLName.Value = ""; } }
                    if (metaEl.HasAttribute("OLPath")) { met.OLPath.Value = metaEl.Attributes["OLPath"].Value; if (met.OLPath.Value == null) { met.OLPath.Value = ""; } }
                    if (metaEl.HasAttribute("OLUser")) { met.OLUser.Value = metaEl.Attributes["OLUser"].Value; if (met.OLUser.Value == null) { met.OLUser.Value = ""; } }
                    if (metaEl.HasAttribute("ThreadID")) { met.ThreadID.Value = metaEl.Attributes["ThreadID"].Value; if (met.ThreadID.Value == null) { met.ThreadID.Value = ""; } }
                    if (metaEl.HasAttribute("MessageID")) { met.MessageID.Value = metaEl.Attributes["MessageID"].Value; if (met.MessageID.Value == null) { met.MessageID.Value = ""; } }
                    if (metaEl.HasAttribute("ParentThreadID")) { met.ParentThreadID.Value = metaEl.Attributes["ParentThreadID"].Value; if (met.ParentThreadID.Value == null) { met.ParentThreadID.Value = ""; } }
                    if (metaEl.HasAttribute("ParentMessageID")) { met.ParentMessageID.Value = metaEl.Attributes["ParentMessageID"].Value; if (met.ParentMessageID.Value == null) { met.ParentMessageID.Value = ""; } }
                    if (metaEl.HasAttribute("Counter")) { met.Counter.Value = metaEl.Attributes["Counter"].Value; if (met.Counter.Value == null) { met.Counter.Value = ""; } }
                    if (metaEl.HasAttribute("AttachmentCount")) { met.AttachmentCount.Value = metaEl.Attributes["AttachmentCount"].Value; if (met.AttachmentCount.Value == null) { met.AttachmentCount.Value = ""; } }
                    if (metaEl.HasAttribute("AttachmentNames")) { met.AttachmentNames.Value = metaEl.Attributes["AttachmentNames"].Value; if (met.AttachmentNames.Value == null) { met.AttachmentNames.Value = ""; } }
                    // A present but null ConversionProfile becomes "default" here, while a missing
                    // attribute still leaves the constructor's empty string, so either value can
                    // come back.
                    if (metaEl.HasAttribute("ConversionProfile")) { met.ConversionProfile.Value = metaEl.Attributes["ConversionProfile"].Value; if (met.ConversionProfile.Value == null) { met.ConversionProfile.Value = "default"; } }
                    if (metaEl.HasAttribute("Username")) { met.Username.Value = metaEl.Attributes["Username"].Value; if (met.Username.Value == null) { met.Username.Value = ""; } }
                }
                catch { }
            }

            // Never null: callers always get a Metadata, possibly with every value empty.
            return met;
        }
    }
}
