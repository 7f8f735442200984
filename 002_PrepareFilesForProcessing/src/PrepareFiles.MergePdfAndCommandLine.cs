/*
 * Builds merged-PDF jobs from selected Outlook mail items or attachments, expands %...%
 * placeholders in command-line templates, runs an external program, and locates the root settings
 * folder. The two public savers first reset the shared bookMarkTree field and then save each item
 * to a temporary file through Redemption, adding one child bookmark per saved item. They then call
 * CreatePmtxFromFiles, which reads that tree and so must run after it is filled.
 * CreatePmtxFromFiles turns the tree and the processing settings into a PMTX file with a CONFIG
 * file beside it. The saved item files are deleted once CreatePmtxFromFiles returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Diagnostics;
using Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using static PrepareFilesForProcessing.InteractiveJobsProcessing;
using System.Dynamic;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using PDFMergeCli;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace PrepareFilesForProcessing
{
	public partial class PrepareFiles
	{
		/// <summary>
		/// Failures at any step are swallowed, so a null result can mean an error or background
		/// processing without email. The output names come from a fresh temp file's base name: a
		/// temp file tmp1A2B.tmp gives &lt;localEmailFolder&gt;\tmp1A2B.PMTX and
		/// &lt;localEmailFolder&gt;\tmp1A2B.CONFIG. The bookmark tree comes from the shared
		/// bookMarkTree field, which the caller must have filled before this call.
		/// </summary>
		private static Job CreatePmtxFromFiles(int transactionID, string pdfMergedFile, bool overrideFilename, string originalFilename, string localEmailFolder, ProcessingSettings settings, 
			bool emailResult, MailItem firstEmail, Folder currentFolder, bool isAttachment, Attachment att)
		{
			Job oneJob = null;
			// GetTempFileName creates an empty file on disk, so the finally block deletes it. Its
			// unique base name also names the PMT scratch file and the PMTX output.
			string localEmailFn = System.IO.Path.GetTempFileName();
			// The PMT file is scratch XML that is written, possibly rewritten with the cover page
			// path, and deleted in the finally block.
			string localEmailFnTemp = System.IO.Path.ChangeExtension(localEmailFn, "PMT");
			string localPmtxFile = System.IO.Path.Combine(localEmailFolder, System.IO.Path.GetFileNameWithoutExtension(localEmailFn) + ".PMTX");
			string levelTree = "ROOT"; // Do not localize !!!

			Metadata convertedMeta = new Metadata();
            Metadata mergedEmailMeta = new Metadata();

            // If the Sent Items lookup fails, sentItems stays null and the archive filename
            // template is used below.
            Microsoft.Office.Interop.Outlook.MAPIFolder sentItems = null;
            try {
                sentItems = PrepareFiles.outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(
                          Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail);
            } catch {
            }
			string convertedFilename;
			// The sent-items template is chosen only when the current folder is the Sent Items
			// folder of the active store and that template is non-empty. isAttachment selects the
			// attachment or message variant in both branches.
			if ((sentItems != null)
				&& (currentFolder.EntryID == sentItems.EntryID)
				&& ((isAttachment ? settings.ConvertATTFilenameForSentItems : settings.ConvertMSGFilenameForSentItems).Length > 0)
				) {
				convertedFilename = (isAttachment ? settings.ConvertATTFilenameForSentItems : settings.ConvertMSGFilenameForSentItems);
			} else {
				convertedFilename = (isAttachment ? settings.AttachmentArchiveFilename : settings.MessageArchiveFilename);
			}


			try {
				// One catch covers both metadata objects. If MetadataForMessage throws,
				// convertedMeta stays a fresh Metadata. If it returns null, null is what reaches
				// the CONFIG writer.
				mergedEmailMeta = MetadataForMessage(null, firstEmail, currentFolder, settings);
				if (mergedEmailMeta != null) {
					// An EML export sets the extension to EML but keeps the file type MSG. Any
					// other ExportExtension value leaves both fields as MetadataForMessage
					// returned them.
					if (settings.ExportExtension == "MSG") {
						mergedEmailMeta.Extension.Value = "MSG";
						mergedEmailMeta.FileType.Value = "MSG";
					}
					else if (settings.ExportExtension == "EML") {
						mergedEmailMeta.Extension.Value = "EML";
						mergedEmailMeta.FileType.Value = "MSG";
					}
					mergedEmailMeta.Counter.Value = settings.Counter.ToString();
					mergedEmailMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
					// The file name is the chosen template expanded from the first email, trimmed,
					// with invalid characters replaced by "_".
					mergedEmailMeta.FileName.Value =
						Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertedFilename, firstEmail, false, currentFolder, null, settings).Trim(), false, "_");
				}

				// convertedMeta becomes the Job's single metadata entry, while mergedEmailMeta is
				// passed only to the CONFIG writer.
				convertedMeta = MetadataFromVariables(settings.MetadataVariables, null, firstEmail, currentFolder, settings);
				convertedMeta.Counter.Value = settings.Counter.ToString();
				convertedMeta.Username.Value = Utils.FolderPathFromVariables("%USERNAME%");
				convertedMeta.FileName.Value =
					Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertedFilename, firstEmail, false, currentFolder, null, settings).Trim(), false, "_");
			}
			catch {
			}

			try {
				System.Collections.Generic.List<Metadata> metaData;

				// The XML is built from bookMarkTree with pdfMergedFile at level ROOT. PmsControl
				// then adds its settings under the same root, so the saved PMT holds both.
				XmlDocument doc = PmtXml.SaveXml(localEmailFnTemp, bookMarkTree, pdfMergedFile, levelTree);
				XmlElement rootElement = doc.DocumentElement;
				settings.PmsControl.SaveXml(rootElement);
				doc.Save(localEmailFnTemp);

				try {
					// When CoverPage has UseCoverPage="yes" and a CoverPageFile, the template is
					// filled with Aspose.Words and the attribute is pointed at the filled copy.
					XmlElement coverPage = doc.DocumentElement["CoverPage"];
					if (coverPage != null) {
						if (coverPage.HasAttribute("UseCoverPage") && coverPage.Attributes["UseCoverPage"].Value == "yes" && coverPage.HasAttribute("CoverPageFile")) {
							string coverPageFile = coverPage.Attributes["CoverPageFile"].Value;
							// The copy keeps the template's extension so Aspose picks the matching
							// save format from the path.
							string tempCoverpageFile = Path.ChangeExtension(Path.GetTempFileName(), Path.GetExtension(coverPageFile));
							if (System.IO.File.Exists(coverPageFile)) {
								Aspose.Words.Document coverDoc = new Aspose.Words.Document(coverPageFile);
								Dictionary<string, string> variables = new Dictionary<string, string>();
								try {
									// Path.GetExtension returns ".PMTX", and trimming the dot
									// passes "PMTX". If this call throws, the variables dictionary
									// stays empty and nothing is replaced.
									variables = GetVariablesAndValues(null, firstEmail, currentFolder, settings, pdfMergedFile, Path.GetExtension(localPmtxFile).Trim(new char[] { '.' }));
								} catch {
								}
								// Each key is replaced as literal text, and a null value is
								// replaced by an empty string.
								foreach (KeyValuePair<string, string> variable in variables) {
									string value = (variable.Value == null) ? "" : variable.Value;
									coverDoc.Range.Replace(variable.Key, value, false, false);
								}
								try {
									coverDoc.Save(tempCoverpageFile);
								} catch {
								}
							}
							// Saving again puts the copy's path into the PMT file, and the
							// in-memory doc used for the PMTX below carries the same path.
							coverPage.Attributes["CoverPageFile"].Value = tempCoverpageFile;
							doc.Save(localEmailFnTemp);
						}
					}
				} catch {
				}

				// The PMTX is written from the in-memory document, not from the scratch PMT file,
				// and its description is taken from the root element's description attribute.
				PDFMergeCli.PmtX pmtX = new PDFMergeCli.PmtX();
				pmtX.Description = doc.DocumentElement.GetAttribute("description");
				pmtX.SavePmtX(localPmtxFile, doc, false);

				metaData = new List<Metadata>();
				metaData.Add(convertedMeta);

				// The CONFIG file shares the PMTX base name and is written in every mode,
				// including background mode, where no Job is returned.
				string outputConfigFileName = Path.ChangeExtension(localPmtxFile, ".CONFIG");
				// write the setting file
				WriteConfigFileForBachProcessing(transactionID, outputConfigFileName, "", "MERGED_PDF", localPmtxFile, "PMTX", pdfMergedFile, overrideFilename, "", originalFilename, isAttachment, settings, metaData, mergedEmailMeta);
				// A Job is built only in the foreground or when the result is emailed. With
				// background processing and no email, only the PMTX and CONFIG files remain and
				// null is returned.
				if (!settings.BackgroundProcessing || emailResult) {
					oneJob = new Job(settings, metaData);
					oneJob.MailId = (firstEmail != null) ? firstEmail.EntryID : "";
					oneJob.TransactionId = transactionID;
					oneJob.OriginalFilename = originalFilename;
					oneJob.FilePath = localPmtxFile;
					oneJob.FileExtension = "PMTX";
					oneJob.ResultPdfFilePath = pdfMergedFile;
					oneJob.Override = overrideFilename;
					oneJob.ConversionType = "MERGED_PDF";
					oneJob.SendByEmail = emailResult;
					oneJob.IsAttachment = isAttachment;
					oneJob.att = att;
					// Each Job gets its own new GUID.
					oneJob.InternalGuid = Guid.NewGuid().ToString();
				}
			}
			catch {
			}
			finally {
				// Only scratch files are removed here; the PMTX and CONFIG outputs stay in
				// localEmailFolder.
				if (System.IO.File.Exists(localEmailFnTemp)) {
					try { System.IO.File.Delete(localEmailFnTemp); } catch { }
				}
				if (System.IO.File.Exists(localEmailFn)) {
					try { System.IO.File.Delete(localEmailFn); } catch { }
				}
                try {
                    if (sentItems != null) Marshal.ReleaseComObject(sentItems);
                } catch {
                }
			}

			return oneJob;
		}



        /// <summary>
        /// Returns the saved .MSG path on success, "" when saving fails, and null for a null email.
        /// If Logon or the conversion fails, msg stays null, so SaveAs throws and the error is
        /// logged through the outer catch. On success, the method adds a bookmark titled with the
        /// subject that points at the saved file, and increments the shared mergedFiles counter.
        /// </summary>
        private static string SaveEmailForMergedPDF(int transactionID, MailItem email, Bookmark msgBookmark, ProcessingSettings settings) {
            string savedMsgFile = "";
            // Only the .tmp file is deleted in the finally block. The .MSG file is returned and
            // deleted by SaveEmailsForMergePDF after the PMTX is written.
            string localEmailFn = System.IO.Path.GetTempFileName();
            string localMsgFn = System.IO.Path.ChangeExtension(localEmailFn, ".MSG");

            if (email == null) {
                return null;
            }

            Redemption.RDOMail msg = null;
            Redemption.RDOSession session = new Redemption.RDOSession();
            try {
                session.Logon(null, null, null, null, null, null);
                msg = session.GetRDOObjectFromOutlookObject(email) as Redemption.RDOMail;
            }
            catch {
            }

            // save the email as Message file (.msg)
            try {
                msg.SaveAs(localMsgFn, Microsoft.Office.Interop.Outlook.OlSaveAsType.olMSG);
                savedMsgFile = localMsgFn;

                // Log lines take the form "subject";path: message text.
                string logResult = "\"" + email.Subject + "\";" + localMsgFn + ": " + PrepareFilesForProcessing.Properties.Resources.msgSavedLocal;
                Utils.WriteLog(transactionID, true, logResult, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
                mergedFiles++;

                // create the bookmarks
                try {
                    msgBookmark.Children.Add(new Bookmark(email.Subject, savedMsgFile, new List<Bookmark>()));
                } catch {
                }
            } catch (System.Exception ex) {
                string logResult = "\"" + email.Subject + "\";" + localMsgFn + ": " + PrepareFilesForProcessing.Properties.Resources.msgSaving + " - " + ex.Message + ".";
                Utils.WriteLog(transactionID, false, logResult, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
            } finally {
                if (System.IO.File.Exists(localEmailFn)) {
                    try { System.IO.File.Delete(localEmailFn); } catch { }
                }
                // The session is logged off and both COM objects are released on success and on
                // failure alike.
                try {
                    session.Logoff();
                    if (msg != null) Marshal.ReleaseComObject(msg);
                    Marshal.ReleaseComObject(session);
                } catch {
                }
            }
            return savedMsgFile;
        }

		/// <summary>
		/// Rebuilds the shared tree as ROOT &gt; merged-file name &gt; one bookmark per saved
		/// email. For example, C:\out\Report.pdf gives ROOT &gt; Report &gt; one entry per subject.
		/// An empty list throws at index 0, which the outer catch handles, so null is returned.
		/// </summary>
		public static Job SaveEmailsForMergePDF(string pdfMergedFile, bool overrideFilename, List<MailItem> selectedEmails, Microsoft.Office.Interop.Outlook.Folder currentFolder, ProcessingSettings settings, bool emailResult, Boolean isLicense)
		{
			List<String> createdMsgFiles = new List<string>();
			Job retVal = null;
			string saveFolder = "";

			bookMarkTree = new Bookmark("ROOT", "", new List<Bookmark>());
			Bookmark msgBookmark = new Bookmark(Path.GetFileNameWithoutExtension(pdfMergedFile), "", new List<Bookmark>());
			bookMarkTree.Children.Add(msgBookmark);

			Microsoft.Office.Interop.Outlook.MailItem firstEmail = null;
			string originalFilename = "";
			// Every log line of this run carries the same transaction id.
			int transactionID = GetCurrentTransactionId();

			try {
				firstEmail = selectedEmails[0];
				if (firstEmail != null) originalFilename = firstEmail.Subject;

                foreach (MailItem eMail in selectedEmails) {
                    string eMailPmf = SaveEmailForMergedPDF(transactionID, eMail, msgBookmark, settings);
                    // Only non-empty paths are collected for deletion.
                    if (eMailPmf.Length > 0) {
                        createdMsgFiles.Add(eMailPmf);
                    }
                    // Without a license, the loop stops after the first email, so at most one
                    // message enters the merge.
                    if (!isLicense) break;
                }
                try {
					// Background output is used only when the result is not emailed.
					if (settings.BackgroundProcessing && !emailResult) {
						// Background output is written to the configured background folder, and
						// every other case uses tempUploadsFolder. A failure to create the folder
						// is ignored here.
						saveFolder = settings.BackgroundProcessingFolder;
					}
					else {
						saveFolder = tempUploadsFolder;
					}
					if (!Directory.Exists(saveFolder)) {
						try { Directory.CreateDirectory(saveFolder); } catch { }
					}
					// The first email supplies the metadata and filename template, and false
					// selects the message-filename settings.
					retVal = CreatePmtxFromFiles(transactionID, pdfMergedFile, overrideFilename, originalFilename, saveFolder, settings, emailResult, firstEmail, currentFolder, false, null);
				}
				catch {
				}
				// The saved .MSG files are deleted whether or not a Job was produced.
				foreach (string f in createdMsgFiles) {
					try {
						if (File.Exists(f)) File.Delete(f);
					}
					catch {
					}
				}
			}
			catch {
			}

			return retVal;
		}



		/// <summary>
		/// Mirrors SaveEmailForMergedPDF for one attachment. The bookmark title is the attachment's
		/// file name without its extension.
		/// </summary>
		private static string SaveAttachmentForMergedPDF(int transactionID, string pdfMergedFile, Attachment att, Bookmark msgBookmark, ProcessingSettings settings) {
			string attFilename = "";
			string localAttFn = System.IO.Path.GetTempFileName();
			// The temp name takes the attachment's extension, for example invoice.pdf with
			// tmp5.tmp gives tmp5.pdf. Only the .tmp file is removed in the finally block.
			string localAttFnTemp = System.IO.Path.ChangeExtension(localAttFn, System.IO.Path.GetExtension(att.FileName));

			if (att == null) {
				return null;
			}

			Redemption.RDOAttachment rdoAtt = null;
			Redemption.RDOSession session = new Redemption.RDOSession();
			try {
				session.Logon(null, null, null, null, null, null);
				rdoAtt = session.GetRDOObjectFromOutlookObject(att) as Redemption.RDOAttachment;
			}
			catch {
			}

			// save the attachment as a local file
			try {
				rdoAtt.SaveAsFile(localAttFnTemp);
				attFilename = localAttFnTemp;

				// create the bookmarks
				try {
					msgBookmark.Children.Add(new Bookmark(Path.GetFileNameWithoutExtension(att.FileName), attFilename, new List<Bookmark>()));
				} catch {
				}

				string logResult = "\"" + att.FileName + "\";" + localAttFnTemp + ": " + PrepareFilesForProcessing.Properties.Resources.attSavedLocal;
				Utils.WriteLog(transactionID, true, logResult, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
				mergedFiles++;

			} catch (System.Exception ex) {
				string logResult = "\"" + att.FileName + "\";" + localAttFnTemp + ": " + PrepareFilesForProcessing.Properties.Resources.attSaving + " - " + ex.Message + ".";
				Utils.WriteLog(transactionID, false, logResult, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
			} finally {
				if (System.IO.File.Exists(localAttFn)) {
					try { System.IO.File.Delete(localAttFn); } catch { }
				}
				try {
					session.Logoff();
					if (rdoAtt != null) Marshal.ReleaseComObject(rdoAtt);
					Marshal.ReleaseComObject(session);
				} catch {
				}
			}
			return attFilename;
		}

		/// <summary>
		/// Builds the same ROOT &gt; merged-file name tree as SaveEmailsForMergePDF, but with one
		/// bookmark per attachment. Metadata comes from the mail item that holds the first
		/// attachment. Without a license, only the first attachment is saved.
		/// </summary>
		public static Job SaveAttachmentsForMergePDF(string pdfMergedFile, bool overrideFilename, List<Attachment> selectedAttachments, Folder currentFolder, ProcessingSettings settings, bool emailResult, Boolean isLicense)
		{
			List<String> createdAttFiles = new List<string>();
			Job retVal = null;
			string saveFolder = "";

			bookMarkTree = new Bookmark("ROOT", "", new List<Bookmark>());
			Bookmark msgBookmark = new Bookmark(Path.GetFileNameWithoutExtension(pdfMergedFile), "", new List<Bookmark>());
			bookMarkTree.Children.Add(msgBookmark);

			Attachment firstAttachment = null;
			MailItem firstAttachmentParent = null;
			String originalFilename = "";
			int transactionID = GetCurrentTransactionId();

			try {
				firstAttachment = selectedAttachments[0];
				if (firstAttachment != null) {
					originalFilename = firstAttachment.FileName;
					// The parent mail drives metadata and filename expansion, and the attachment
					// itself is stored on the Job.
					firstAttachmentParent = (MailItem)selectedAttachments[0].Parent;
				}
				foreach (Attachment att in selectedAttachments) {
					string filePmf = SaveAttachmentForMergedPDF(transactionID, pdfMergedFile, att, msgBookmark, settings);
					if (filePmf.Length > 0) {
						createdAttFiles.Add(filePmf);
					}
					if (!isLicense) break;
				}
				try {
					if (settings.BackgroundProcessing && !emailResult) {
						saveFolder = settings.BackgroundProcessingFolder;
					}
					else {
						saveFolder = tempUploadsFolder;
					}
					if (!Directory.Exists(saveFolder)) {
						try { Directory.CreateDirectory(saveFolder); } catch { }
					}
                    // Passing true selects the attachment-filename settings and stores
                    // firstAttachment on the Job.
                    retVal = CreatePmtxFromFiles(transactionID, pdfMergedFile, overrideFilename, originalFilename, saveFolder, settings, emailResult, firstAttachmentParent, currentFolder, true, firstAttachment);
				}
				catch {
				}
				foreach (string f in createdAttFiles) {
					try {
						if (File.Exists(f)) File.Delete(f);
					}
					catch {
					}
				}
			}
			catch {
			}
			return retVal;
		}


		/// <summary>
		/// Mail-based placeholders are replaced only when mail is not null. The folder, settings,
		/// path, file type and filename placeholders are replaced in every case. Every inserted
		/// value is quoted, and the final step restores '%' characters that came from inserted
		/// values.
		/// </summary>
		public static string ReplaceCommandlineParams(string commandlineVariables, string filePath, string extension, bool isAtt, MailItem mail, Folder currentFolder, ProcessingSettings settings)
		{
			string retVal = commandlineVariables;

			string username = Utils.FolderPathFromVariables("%USERNAME%");

			int counter = 0;
			string from = "";
			string to = "";
			string toAll = "";
			string toFirst = "";
			string mid = "";
			string tid = "";
			string folderPath = "";
			string olName = "";

			Microsoft.Office.Interop.Outlook.MAPIFolder sentItems = null;
			try {
				sentItems = outlookApp.ActiveExplorer().CurrentFolder.Store.GetDefaultFolder(
						  Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail);
			} catch {
			}

			if (mail != null) {
				try {
					string[] retHeader = mail.Headers("From");
					if (retHeader.Length == 1) {
						from = retHeader[0];
						if (from.Length > 0) from = from.Substring(from.IndexOf('<') + 1, from.IndexOf('>') - from.IndexOf('<') - 1);
					}
				}
				catch {
				}

				try {
					// Sent mail with no From header falls back to settings.CurrentFromAddress, and
					// then to the session's current user address.
					if (from.Length == 0 && currentFolder != null && sentItems != null && currentFolder.EntryID == sentItems.EntryID) {
						from = settings.CurrentFromAddress;
						if (from.Length == 0) {
							from = outlookApp.ActiveExplorer().Session.CurrentUser.Address;
						}
					}
				}
				catch {
				}

				try {
					string[] retHeader = mail.Headers("To");
					if (retHeader.Length == 1) {
						to = retHeader[0];
						if (to.Length > 0) {
							// "A <a@x>, B <b@y>" gives toFirst a@x. The loop then collects a@x and
							// leaves ", B <b@y>", collects b@y and leaves "", and stops, so toAll
							// becomes "a@x;b@y".
							toFirst = to.Substring(to.IndexOf('<') + 1, to.IndexOf('>') - to.IndexOf('<') - 1);
							// Each pass cuts one <address> off the front and drops everything up
							// to its '>', until no '<' is left; trailing text is dropped.
							while (to.IndexOf('<') >= 0) {
								string one = to.Substring(to.IndexOf('<') + 1, to.IndexOf('>') - to.IndexOf('<') - 1);
								toAll += one + ";";
								to = to.Substring(to.IndexOf('>') + 1);
							}
							toAll = toAll.TrimEnd(new char[] { ';' });
						}
					}
				}
				catch {
				}

				// When the To header yields nothing, the SMTP addresses are read from the
				// Recipients collection, whose first item is at index 1.
				if (toAll.Length == 0) {
					try {
						Recipients recips = mail.Recipients;
						if (recips.Count > 0) {
							PropertyAccessor pa = recips[1].PropertyAccessor;
							toFirst = pa.GetProperty(PR_SMTP_ADDRESS).ToString();
							foreach (Recipient recip in recips) {
								pa = recip.PropertyAccessor;
								string smtpAddress = pa.GetProperty(PR_SMTP_ADDRESS).ToString();
								toAll += smtpAddress + ";";
							}
							toAll = toAll.TrimEnd(new char[] { ';' });
						}
					}
					catch {
					}
				}

				try {
					// Each value is kept only when its header has exactly one entry.
					string[] retHeader = mail.Headers("Message-ID");
					string[] retHeader2 = mail.Headers("Thread-Index");
					if (retHeader.Length == 1) mid = retHeader[0];
					if (retHeader2.Length == 1) tid = retHeader2[0];
				}
				catch {
				}

				string attCsv = "";
				int attCount = 0;
				// Attachments that Utils.IsEmbbededAtt flags are left out of both the count and
				// the ';'-joined name list.
				if (mail.Attachments.Count > 0) {
					foreach (Attachment at in mail.Attachments) {
						if (!Utils.IsEmbbededAtt(at)) {
							attCsv += at.FileName + ";";
							attCount++;
						}
					}
					attCsv = attCsv.TrimEnd(new char[] { ';' });
				}

				if (settings != null) counter = settings.Counter;

				// The date parts come from ReceivedTime and are quoted directly. A day of 5 gives
				// %DAY% "5" and %DAY2% "05". The short date and time strings follow the current
				// culture.
				retVal = retVal.Replace("%MESSAGE DATE%", "\"" + mail.ReceivedTime.Date.ToShortDateString() + "\"");
				retVal = retVal.Replace("%MESSAGE TIME%", "\"" + mail.ReceivedTime.ToShortTimeString() + "\"");
				retVal = retVal.Replace("%DAY%", "\"" + mail.ReceivedTime.Day.ToString() + "\"");
				retVal = retVal.Replace("%DAY2%", "\"" + mail.ReceivedTime.ToString("dd") + "\"");
				retVal = retVal.Replace("%MONTH%", "\"" + mail.ReceivedTime.Month.ToString() + "\"");
				retVal = retVal.Replace("%MONTH2%", "\"" + mail.ReceivedTime.ToString("MM") + "\"");
				retVal = retVal.Replace("%YEAR%", "\"" + mail.ReceivedTime.Year.ToString() + "\"");
				retVal = retVal.Replace("%YEAR2%", "\"" + mail.ReceivedTime.ToString("yy") + "\"");
				retVal = retVal.Replace("%SUBJECT%", QuoteArgument((mail.Subject != null) ? mail.Subject : ""));
				retVal = retVal.Replace("%FROM%", QuoteArgument(from));
				retVal = retVal.Replace("%TO ALL%", QuoteArgument(toAll));
				retVal = retVal.Replace("%TO FIRST%", QuoteArgument(toFirst));
				retVal = retVal.Replace("%THREAD ID%", QuoteArgument(tid));
				retVal = retVal.Replace("%MESSAGE ID%", QuoteArgument(mid));
				retVal = retVal.Replace("%ATTACHMENT COUNT%", "\"" + attCount.ToString() + "\"");
				retVal = retVal.Replace("%ATTACHMENT NAMES%", QuoteArgument(attCsv));
			}

			// get the oulook info
			try {
				if (currentFolder != null) {
					// Leading backslashes are trimmed and the first segment is dropped.
					// \\Mailbox\Inbox\Projects becomes Inbox\Projects. A path with no further
					// backslash gives IndexOf -1 + 1 = 0, so it is kept whole.
					folderPath = currentFolder.FolderPath.TrimStart(new char[] { '\\' });
					folderPath = folderPath.Substring(folderPath.IndexOf('\\') + 1);
					olName = currentFolder.Name;
				}
			} catch { }
			retVal = retVal.Replace("%OL NAME%", QuoteArgument(olName));
			retVal = retVal.Replace("%OL PATH%", QuoteArgument(folderPath));
			retVal = retVal.Replace("%OL USER%", QuoteArgument((settings != null) ? settings.CurrentUser : ""));
			retVal = retVal.Replace("%CONVERSION PROFILE%", QuoteArgument(settings.ConversionProfile));

			// %USERNAME% is replaced after %PATH% and %FILENAME% only comes later. Placeholder text
			// inside an inserted value stays as it is: QuoteArgument holds its '%' back till the end.
			retVal = retVal.Replace("%COUNTER%", "\"" + counter.ToString() + "\"");
			retVal = retVal.Replace("%PATH%", QuoteArgument(filePath));
			retVal = retVal.Replace("%USERNAME%", QuoteArgument(username));

			// For MSG or EML export, an attachment gets its own extension, while a message gets
			// MSG or EML. Any other export option gives PDF.
			if (settings.ExportOption == "MSG") {
				if (isAtt) {
					retVal = retVal.Replace("%FILETYPE%", QuoteArgument(extension));
				}
				else {
					retVal = retVal.Replace("%FILETYPE%", "\"MSG\"");
				}
			}
			else if (settings.ExportOption == "EML") {
				if (isAtt) {
					retVal = retVal.Replace("%FILETYPE%", QuoteArgument(extension));
				}
				else {
					retVal = retVal.Replace("%FILETYPE%", "\"EML\"");
				}
			}
			else {
				retVal = retVal.Replace("%FILETYPE%", "\"PDF\"");
			}

			string convertedFilename;
			if ((sentItems != null)
				&& (currentFolder.EntryID == sentItems.EntryID)
				&& ((isAtt ? settings.ConvertATTFilenameForSentItems : settings.ConvertMSGFilenameForSentItems).Length > 0)
				) {
				convertedFilename = (isAtt ? settings.ConvertATTFilenameForSentItems : settings.ConvertMSGFilenameForSentItems);
			}
			else {
				convertedFilename = (isAtt ? settings.AttachmentArchiveFilename : settings.MessageArchiveFilename);
			}
			// The filename template is chosen by the same Sent Items rule as in
			// CreatePmtxFromFiles, expanded from the mail, trimmed and sanitized, and then quoted.
			retVal = retVal.Replace("%FILENAME%", QuoteArgument(Utils.ReplaceInvalidChars(Utils.FilenameFromVariables(convertedFilename, mail, false, currentFolder, null, settings).Trim(), false, "_")));

			try {
				if (sentItems != null) Marshal.ReleaseComObject(sentItems);
			} catch {
			}
			// A subject "50% off" is carried as "50" + PercentInValue + " off" through the
			// replacements and gets its '%' back only here. This keeps it from forming part of a
			// placeholder.
			return retVal.Replace(PercentInValue, '%');
		}

		// Stands for a '%' of an inserted value until all placeholders are replaced.
		private const char PercentInValue = '\u0001';

		/// <summary>
		/// Strips every double quote rather than escaping it, then doubles any trailing backslashes
		/// so the closing quote is not read as escaped. Example: C:\out\ becomes "C:\out\\", and
		/// null becomes "". A '%' becomes PercentInValue, so that no later placeholder is found in
		/// the value.
		/// </summary>
		private static string QuoteArgument(string value) {
			string arg = (value == null) ? "" : value.Replace("\"", "").Replace('%', PercentInValue);
			// Windows argument parsing reads 2n backslashes before a quote as n literal
			// backslashes, so doubling them keeps the closing quote unescaped.
			int trailingBackslashes = arg.Length - arg.TrimEnd(new char[] { '\\' }).Length;
			return "\"" + arg + new string('\\', trailingBackslashes) + "\"";
		}


		/// <summary>
		/// Starts the program hidden and blocks until it exits. It returns the exit code, or -1
		/// when starting or waiting throws. A zero exit is logged as a plain run, and a non-zero
		/// exit is logged with its code.
		/// </summary>
		public static int RunExternalExe(int transactionID, string filename, string OriginalFilename, ProcessingSettings settings, string arguments = null) {
			int retVal = 0;

			using (Process proc = new Process()) {
				proc.StartInfo.FileName = filename;
                if (!String.IsNullOrEmpty(arguments)) {
                    proc.StartInfo.Arguments = arguments;
                }
				proc.StartInfo.CreateNoWindow = true;
				proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				// Without the shell, FileName is launched directly rather than through a file
				// association, and CreateNoWindow takes effect.
				proc.StartInfo.UseShellExecute = false;
				try {
					proc.Start();
					// WaitForExit has no timeout, so the caller's thread waits for as long as the
					// program runs.
					proc.WaitForExit();
					retVal = proc.ExitCode;
					if (proc.ExitCode == 0) {
						Utils.WriteLog(transactionID, true, String.Concat("\"", OriginalFilename, "\";", Format(filename, arguments, proc)), settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
					}
				} catch (System.Exception ex) {
					Utils.WriteLog(transactionID, false, "\"" + OriginalFilename + "\";" + PrepareFilesForProcessing.Properties.Resources.errorOSExecuting + ";" + Format(filename, arguments, proc) + ": " + ex.Message, settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
					// The program did not start or could not be waited for: there is no exit code.
					return -1;
				}
				if (proc.ExitCode != 0) {
					Utils.WriteLog(transactionID, true, String.Concat("\"", OriginalFilename, "\";", Format(filename, arguments, proc), ";", PrepareFilesForProcessing.Properties.Resources.finishExitCode, " = ", proc.ExitCode), settings.DestinationLogFolder, settings.DestinationLogFilename, settings.CreateLog);
				}
			}
			return retVal;
		}

		/// <summary>
		/// The log text is the process label and file name plus ';', followed by the arguments
		/// label and arguments when there are any.
		/// </summary>
		static string Format(string filename, string arguments, Process proc) {
			return
			  PrepareFilesForProcessing.Properties.Resources.commandlineProcess + " " +  filename + ";" +
		   (String.IsNullOrEmpty(arguments) ? String.Empty : PrepareFilesForProcessing.Properties.Resources.commandlineArguments + " "  + arguments);
		}



		/// <summary>
		/// When the XML info file exists, its RootFolderPath attribute is used, and a missing
		/// attribute or load error yields "". Otherwise the registry value SettingsFolderPath under
		/// HKLM\registryKey is used, with the common application data subfolder as the default. A
		/// registry failure also yields "".
		/// </summary>
		internal static string GetRootSettingsFolder() {
			string retVal = "";
			string settingsFile = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\EmailArchiver", "SettingsFolderInfo.xml");

			// The existence of the file decides the source, and the registry is not consulted when
			// the file is present.
			if (File.Exists(settingsFile)) {
				try {
					XmlDocument doc = new XmlDocument();
					doc.Load(settingsFile);
					XmlElement rootElement = doc.DocumentElement;
					if (rootElement.HasAttribute("RootFolderPath")) {
						retVal = rootElement.Attributes["RootFolderPath"].Value;
						if (retVal == null) retVal = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\EmailArchiver";
					}
				} catch {
				}
			} else {
				try {
					// first get the settings file and reroute to the correct place
					using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKey)) {
						// OpenSubKey returns null when the key is absent; the default folder is then taken.
						retVal = key == null ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\EmailArchiver" : key.GetValue("SettingsFolderPath", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\EmailArchiver").ToString();
						key?.Close();
					}

				} catch {
				}
			}
			return retVal;
		}

	}
}
