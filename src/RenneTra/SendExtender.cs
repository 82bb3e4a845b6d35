/*
 * Moves the attachments of an Outlook mail being sent into a Dorvelix upload, then sends the mail
 * with a download summary in place of the files. Execute copies the attachments to temp files and
 * decides, by total size or by Helper.ShouldEnforceDorvelix, whether to offer the upload.
 * RunDorvelixUploader gathers recipients and transfer settings, queues the files, saves the mail
 * and starts the upload behind a progress dialog. The uploader's events drive the rest:
 * Uploader_UploadComplete reopens the saved mail by its stored IDs, prepends an HTML or plain
 * summary, removes the copied attachments and sends it, either once or as one copy per recipient.
 * The handlers read fields that Execute and RunDorvelixUploader set, so they depend on that call
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Office.Interop.Outlook;
using DorvelixPublicCommon;
using DorvelixUploader;
using Exception = System.Exception;
using Outlook = Microsoft.Office.Interop.Outlook;
using RenneTra.Dialogs;
using RenneTra.Util;
using Dorvelix;
using Dorvelix.Conf;
using Dorvelix.Dialogs;
using Dorvelix.Util;
using log4net;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Net;
using DorvelixPublicCommon.Api.Dto.ResponseObjects;
using Pri.LongPath;
using Directory = System.IO.Directory;
using DirectoryInfo = Pri.LongPath.DirectoryInfo;
using File = Pri.LongPath.File;
using FileInfo = Pri.LongPath.FileInfo;
using Path = Pri.LongPath.Path;

namespace RenneTra
{
    /// <summary>
    /// Holds per-send state in its fields. Execute fills the attachment lists, and
    /// RunDorvelixUploader fills the recipients, the uploader, the mail IDs and the progress
    /// dialog; the upload event handlers later read all of these.
    /// </summary>
    class SendExtender
    {
        /// <summary>
        /// Together with _storeId, identifies the saved mail so that Uploader_UploadComplete can
        /// fetch it again through GetItemFromID after the upload finishes.
        /// </summary>
        string _entryId;
        string _storeId;

        /// <summary>
        /// Kept so the completion handler can open the MAPI namespace without holding the original
        /// MailItem.
        /// </summary>
        Outlook.Application _outlookApp;
        /// <summary>
        /// Stays null unless an upload was started. Execute's finally block checks it to decide
        /// whether it must delete the temp copies itself.
        /// </summary>
        ProgressDialog _pd;

        /// <summary>
        /// FileNames of attachments that were not copied, either because they are embedded or
        /// because saving them failed. These attachments stay on the mail when the others are
        /// removed after upload.
        /// </summary>
        private List<string> skipAttachmentList;
        /// <summary>
        /// One entry per copied attachment, each pointing at its temp file and carrying the
        /// attachment's display name. The size check, the summaries and DeleteTempCopies all read
        /// this list.
        /// </summary>
        private List<FMFile> attachmentList;
        private readonly Settings settings;
        private Dorvelix.DorvelixUploader uploader;
        /// <summary>
        /// Display strings for To/CC recipients only, used for the optional "To:" line in the
        /// summary. BCC recipients are left out so the summary does not reveal them.
        /// </summary>
        private List<string> nonBccRecipients;

        /// <summary>
        /// Format arguments: {0} is the button caption, {1} the link and {2} the background colour,
        /// which is used on both the cell and the anchor.
        /// </summary>
        private static readonly string DownloadButtonTemplate = @"<table role=""presentation"" cellspacing=""0"" cellpadding=""0"" border=""0"" align=""left"" style=""margin: auto;""><tr><td style=""border-radius: 3px; background: {2}; text-align: center; padding-top: 10px; padding-bottom: 10px; padding-right: 35px; padding-left: 35px;""><a href=""{1}"" style=""background: {2}; font-size: 17px; text-align: center; text-decoration: none; display: block; border-radius: 3px;"" >&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;<span style=""color:#ffffff"">{0}</span>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</a></td></tr></table>";
        private const string DorvelixMasterColor = "#6ebb43";
        /// <summary>
        /// Matches only "#" followed by exactly six hex digits. For example, "#6EBB43" passes,
        /// while "#fff" and "6ebb43" fail.
        /// </summary>
        private static readonly Regex colorRegex = new Regex("^#[0-9a-fA-F]{6}$");
        /// <summary>
        /// Caps the recipient list in the summary. With 25 recipients, 20 are listed and a "+5
        /// more" or "and 5 others" tail is added.
        /// </summary>
        private const int MAX_RECIPIENTS_TO_SHOW = 20;

        public SendExtender(Settings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Executes the sending. 
        /// </summary>
        /// <param name="mail">The mail which is going to get send</param>
        /// <returns>Should execute default behavior [depending on settings, it will either send mail instance, run Dorvelix Uploader (and cancel sending) or simply cancel sending.</returns>
        public bool Execute(MailItem mail)
        {
            Attachments attachments = null;
            try
            {
                bool useDorvelix = false;

                // Attachments is a COM object, so it is released in finally whichever path is
                // taken.
                attachments = mail.Attachments;
                // Nothing is checked without attachments or stored credentials, and useDorvelix
                // stays false.
                if( attachments.Count > 0 && settings.CredentialsStored())
                {
                    // Must run before the size check, because CalculateSimplifiedAttachmentSize
                    // sums the temp copies made here. Embedded attachments are therefore not
                    // counted.
                    ProcessAttachments(attachments);

                    double filesize = 0;

                    bool forceDorvelix = Helper.ShouldEnforceDorvelix(mail);			            
                                        
                    // When the upload is enforced, the size is never computed and filesize stays
                    // 0. That is harmless, because the enforced branch does not show the decision
                    // dialog.
                    if (!forceDorvelix)
                    {
                        filesize = CalculateSimplifiedAttachmentSize();
                    }
                    // filesize is in megabytes. For example, attachments of 30 MB against a limit
                    // of 25 open the decision dialog, and only a Yes answer starts the upload
                    // path.
                    if (forceDorvelix || filesize > settings.dorvelixLimit)
                    {
                        bool showDorvelix;
                        if (forceDorvelix)
                        {
                            showDorvelix = true;
                        }
                        else
                        {
                            DialogResult dr;
                            // WindowWrapper makes the mail's window the dialog's owner so the
                            // dialog stays in front of it. The using block disposes the wrapper
                            // once the dialog closes.
                            using (WindowWrapper ww = new WindowWrapper(mail))
                            {
                                dr = new AttachmentDecisionDialog(filesize).ShowDialog(ww);
                            }

                            showDorvelix = dr == DialogResult.Yes;
                        }

                        if(showDorvelix)
                        {
                            Dorvelix.Util.log.WriteLine("Use dorvelix is true - starting Uploader...");
                            // Whatever RunDorvelixUploader returns is passed straight through as
                            // the method's result.
                            useDorvelix = RunDorvelixUploader(mail);
                            Dorvelix.Util.log.WriteLine("Uploader result: " + useDorvelix);
                        }
                    }
                }

                return useDorvelix;
            }
            catch (Exception ex)
            {
                Dorvelix.Util.log.WriteLine("SendExtender.Execute failed. Returning false: " + ex);
                // Re-throwing the exception to Outlook caused the original email to never be sent.
                // I decided to swallow it instead to make sure the user receives the email they intended the compose initially.
                return false;
            }
            finally
            {
                Helper.ComRelease(attachments);
                // Without a started upload no completion handler deletes the temp copies.
                if (_pd == null) DeleteTempCopies();
            }
        }

        /// <summary>
        /// Sums the byte lengths of the temp copies and divides twice by 1024 to get megabytes. For
        /// example, 5,242,880 bytes gives 5.0.
        /// </summary>
        private double CalculateSimplifiedAttachmentSize()
        {
            return (double)attachmentList.Sum(fmFile => fmFile.File.Length) / 1024 / 1024;
        }

        /// <summary>
        /// Returns true on every path that reaches its end or cancels: a cancelled settings or
        /// password dialog, missing credentials, duplicate file names, or a started upload. Only an
        /// exception, which Execute catches, makes the overall result false.
        /// </summary>
        private bool RunDorvelixUploader(MailItem mail)
        {
            int days = settings.daysAvailable;

            bool notify = settings.notifyOnDownload;

            string password = null;

            // The inspector's position and size are used to place the settings, password and
            // progress dialogs over the mail window.
            Inspector inspector = mail.GetInspector;

		    // The full settings dialog takes precedence. When it is shown, enforcePassword is not
		    // checked separately, and days, notify and password come from the dialog instead of
		    // the stored settings.
		    if (settings.promptForEmailSettings)
		    {
                EmailSettingsDlg esd = new EmailSettingsDlg(settings, inspector.Top, inspector.Left, inspector.Width, inspector.Height);
			    if (esd.ShowDialog() == DialogResult.OK)
			    {
                    days = esd.DaysAvailable;
                    notify = esd.NotifyOnDownload;
                    password = esd.TransferPassword;
                    Dorvelix.Util.log.WriteLine("User confirmed Dorvelix settings");
			    }
			    else
			    {
				    Dorvelix.Util.log.WriteLine("User cancelled when asked about Dorvelix settings");
                    Helper.ComRelease(inspector);
				    return true;
			    }
		    }

		    else if (settings.enforcePassword)
		    {
			    PasswordDlg pwd = new PasswordDlg(inspector.Top, inspector.Left, inspector.Width, inspector.Height);
			    if (pwd.ShowDialog() == DialogResult.OK)
			    {
                    password = pwd.TransferPassword;
                    Dorvelix.Util.log.WriteLine("User confirmed Dorvelix password (enforce password policy = true)");
                }
			    else
			    {
				    Dorvelix.Util.log.WriteLine("User cancelled when asked about password (enforce password policy = true)");
                    Helper.ComRelease(inspector);
				    return true;
			    }
		    }
         			
			// Collects every resolvable recipient address, BCC included, as a comma-separated list
			// for the uploader.
			StringBuilder recipients = new StringBuilder();
            nonBccRecipients = new List<string>();
			
            int officeVersion = Dorvelix.Util.Helper.GetOfficeVersion();
            
            Recipients mailRecipients = mail.Recipients;
            WindowWrapper ww = new WindowWrapper(mail);

            try {

                int count = mailRecipients.Count;

                // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    Recipient recipient = mailRecipients[i];
                    string smtpAddress = GetSMTPAddress(recipient, officeVersion);
                    // Recipients whose SMTP address cannot be resolved are skipped, both in the
                    // uploader list and in the summary list.
                    if (!string.IsNullOrEmpty(smtpAddress))
                    {
                        if (recipients.Length > 0)
                        {
                            recipients.Append(",");
                        }

                        recipients.Append(smtpAddress);

                        if (recipient.Type != (int)OlMailRecipientType.olBCC)
                        {
                            // Uses the bare address when the name is empty or already contains the
                            // address, and "Name <address>" otherwise. This avoids showing the
                            // address twice.
                            nonBccRecipients.Add(string.IsNullOrWhiteSpace(recipient.Name) || recipient.Name.IndexOf(smtpAddress, StringComparison.OrdinalIgnoreCase) > -1 ? smtpAddress : $"{recipient.Name} <{smtpAddress}>");
                        }
                    }

                    Helper.ComRelease(recipient);
                }

                string subject = mail.Subject ?? string.Empty;
                // The uploader receives an empty body. The summary is written into the mail itself
                // after the upload completes.
                string body = string.Empty;
                

                var credInspector = new CredentialsInspector();

                // If valid credentials cannot be obtained, nothing is uploaded, but the method
                // still returns true.
                if(credInspector.RequireValidCredentials(settings, ww))
                {

                    Dorvelix.Util.log.WriteLine("Credentials acquired. Preparing for starting the uploader.");

                    uploader = new Dorvelix.DorvelixUploader(
                                                                    settings.logintoken, 
                                                                    recipients.ToString(), 
                                                                    subject, 
                                                                    body, 
                                                                    notify, 
                                                                    settings.sendConfirmation, 
                                                                    days, 
                                                                    password, 
                                                                    DorvelixPublicCommon.PublicCommonConst.Sources.Outlook, 
                                                                    Properties.Resources.Version + " with Office " + Helper.GetOfficeVersionName(), Authenticator.GetEnvironment()
                                                                );

                    // Iterates over the temp copies made by ProcessAttachments, so every file read
                    // here is a saved copy of an attachment.
                    foreach (var attachment in attachmentList)
                    {
                        // A ".dorvelixfolder" attachment's saved content is read as a folder path,
                        // and everything under that folder is queued in its place. A ".dorvelix"
                        // attachment's content is read as the path of a single file, and that
                        // file's own name is shown instead of the attachment's name.
                        if (attachment.DisplayName.EndsWith(".dorvelixfolder"))
                        {
                            var di = new DirectoryInfo(File.ReadAllText(attachment.File.FullName));
                            
                            FeedFolderToUploader(uploader, di);
                    
                        }
                        else
                        {
                            var fmFile = new FMFile();

                            if (attachment.DisplayName.EndsWith(".dorvelix"))
                            {
                                fmFile.File = new FileInfo(File.ReadAllText(attachment.File.FullName));
                                
                                fmFile.DisplayName = fmFile.File.Name;
                            }
                            else
                            {
                                fmFile.File = attachment.File;
                                fmFile.DisplayName = attachment.DisplayName;
                            }

                            uploader.AddFileToUploadQueue(fmFile);
                        }
                    }

                    // Duplicate names are checked only after every file is queued, because folder
                    // contents can collide with separate attachments.
                    Dorvelix.Util.log.WriteLine("Checking for duplicated attachments.");
                    var duplicatedFiles = uploader.GetDuplicateFilenames();
                    if (duplicatedFiles != null && duplicatedFiles.Any())
                    {
                        new ErrorDlg(Properties.Resources.DuplicateAttachmentNames).ShowDialog(ww);
                        Dorvelix.Util.log.WriteLine("Uploader interrupted - some attachments have duplicated file names. Retruning true (to cancel upload).");
                        return true;
                    }

                    // The handlers are attached before StartUpload so that no completion, progress
                    // or error event is missed.
                    uploader.UploadComplete += Uploader_UploadComplete;
                    uploader.UploadProgress += Uploader_UploadProgress;
                    uploader.UploadException += Uploader_UploadException;

                    // Saving gives the mail an EntryID. That ID and the store ID are what the
                    // completion handler uses to reload the item later.
                    mail.Save();
                    mail.Display(Missing.Value); // This initialized the GetInspector (which returns null before the mail is displayed).

                    _entryId = mail.EntryID;
                    _storeId = ((MAPIFolder)mail.Parent).StoreID;
                    _outlookApp = mail.Application;

                    // The upload is expected to finish asynchronously, because the progress dialog
                    // is created and shown only after this call returns.
                    uploader.StartUpload();

                    _pd = new ProgressDialog(uploader, inspector.Top, inspector.Left, inspector.Width, inspector.Height);
                    _pd.Show();
                    _pd.BringToFront();

                    Dorvelix.Util.log.WriteLine("Uploader started, progress popup opened. Returning true");
                }
                else
                {
                    Dorvelix.Util.log.WriteLine("Credentials not acquired. Don't start the uploader. Cancel sending email.");
                }

                return true;
            }
            finally
            {
                Helper.ComRelease(ww);
                Helper.ComRelease(mailRecipients);
                Helper.ComRelease(inspector);
            }
        }

        /// <summary>
        /// Queues every file under the folder, recursively. Each file's PathInUpload is measured
        /// from the folder's parent, so the folder's own name can be part of the path; a folder
        /// with no parent is measured from itself.
        /// </summary>
        private void FeedFolderToUploader(Dorvelix.DorvelixUploader up, DirectoryInfo di)
        {
            foreach (var file in di.GetFiles("*", SearchOption.AllDirectories))
            {

                var pathInUpload = Dorvelix.Util.Helper.GetRelativePath(file.DirectoryName, (di.Parent != null ? di.Parent.FullName : di.FullName));
                up.AddFileToUploadQueue(new FMFile()
                {
                    File = file,
                    PathInUpload = pathInUpload
                });
            }
        }

        /// <summary>
        /// Returns an empty string when the recipient has no AddressEntry, and callers treat empty
        /// as "skip". Entries of type "EX" go through the object-model helper when officeVersion is
        /// 14 or higher and through the legacy helper otherwise; any other type returns the entry's
        /// Address as is.
        /// </summary>
        private string GetSMTPAddress(Recipient recipient, int officeVersion)
        {
            string smtpAddress = string.Empty;

            AddressEntry entry = recipient.AddressEntry;

            if (entry != null)
            {
                try
                {
                    if (entry.Type == "EX")
                    {
                        if (officeVersion >= 14)
                        {
                            smtpAddress = Dorvelix.Util.Helper.GetSMTPAddressViaOutlookObjectModel(entry);
                        }
                        else
                        {
                            smtpAddress = Dorvelix.Util.Helper.GetSMTPAddress(entry.Address);
                        }
                    }
                    else
                    {
                        smtpAddress = entry.Address;
                    }
                }
                finally
                {
                    Helper.ComRelease(entry);
                }
            }
            return smtpAddress;
        }

        /// <summary>
        /// Rebuilds both lists on each call, so state from an earlier send is not carried over.
        /// Each attachment ends up in exactly one of the two lists.
        /// </summary>
        private void ProcessAttachments(Attachments mailAttachments)
        {
            attachmentList = new List<FMFile>();
            skipAttachmentList = new List<String>();

            Dorvelix.Util.log.WriteLine(string.Format("Processing {0} attachments", mailAttachments.Count));

            // Count is read again on each pass rather than cached. The indexing is 1-based.
            for (int i = 1; i <= mailAttachments.Count; i++)
            {
                Dorvelix.Util.log.WriteLine(string.Format("Processing attachment {0}/{1}", i, mailAttachments.Count));
                Attachment att = mailAttachments[i];
                Dorvelix.Util.log.WriteLine(string.Format("Got the attachment {1} at {0}", i, att.FileName));

                try
                {
                    // Embedded attachments are not uploaded and stay on the mail. The continue
                    // still runs the finally block, so the attachment object is released.
                    if (MAPI.IsEmbeddedAttachment(att))
                    {
                        skipAttachmentList.Add(att.FileName);
                        continue;
                    }

                    FMFile file = new FMFile();

                    // Each attachment is copied to its own temp file. DeleteTempCopies deletes them,
                    // from the finally block of Uploader_UploadComplete or when no upload completes.
                    string tempfile =
                        Path.GetTempFileName(); // Windows creates a .tmp file - for some reason that works fine
                    att.SaveAsFile(tempfile);
                    file.File = new FileInfo(tempfile);
                    file.DisplayName = att.DisplayName;
                    attachmentList.Add(file);
                }
                catch (Exception ex)
                {
                    Dorvelix.Util.log.WriteLine("Temp save attachment failed: " + ex);
                    // A failed save is treated like an embedded attachment. It is neither uploaded
                    // nor removed from the mail later.
                    skipAttachmentList.Add(att.FileName);
                    continue;
                }
                finally
                {
                    Helper.ComRelease(att);
                }
            }
        }

        /// <summary>
        /// Logs the error, shows its message, closes the progress dialog and deletes the temp
        /// copies. The mail itself is left as it was saved.
        /// </summary>
        void Uploader_UploadException(Exception exception)
        {
            Dorvelix.Util.log.Write(exception);

            MessageBox.Show(exception.Message, Properties.Resources.IdentifyTaldaLor, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            _pd.CloseMe();
            DeleteTempCopies();
        }

        /// <summary>
        /// Deletes only the temp copies listed in attachmentList. Files that were referenced
        /// through ".dorvelix" or ".dorvelixfolder" pointer files are not touched. An error on one
        /// file is ignored so the remaining copies are still deleted.
        /// </summary>
        private void DeleteTempCopies()
        {
            if (attachmentList != null && attachmentList.Any())
            {
                foreach (var fmFile in attachmentList)
                {
                    try
                    {
                        if (fmFile.File.Exists)
                        {
                            fmFile.File.Delete();
                        }
                    }
                    catch { }
                }
            }
        }


        /// <summary>
        /// Forwards the uploader's byte counts to the progress dialog unchanged.
        /// </summary>
        void Uploader_UploadProgress(long bytesUploaded, long bytesTotal, long bytesPerSec)
        {
            _pd.Updateprogress(bytesUploaded, bytesTotal, bytesPerSec);
        }


        /// <summary>
        /// Fires when the upload has completed (or failed). Send emails if successful, close progress popup window.
        /// </summary>
        /// <param name="transferId">id of the created transfer</param>
        /// <param name="transferUrl">url to access the downloads</param>
        /// <param name="recipientLinks">individual links per recipient (only set when recipient tracking is enabled)</param>
        void Uploader_UploadComplete(string transferId, string transferUrl, IList<TransferRecipient> recipientLinks)
        {
            NameSpace ns = null;
            MailItem mailItem = null;
            Recipients recipients = null;
            Attachments att = null;

            try
            {
                ns = _outlookApp.GetNamespace("MAPI");

                // Reloads the item by the IDs stored before the upload started, instead of using
                // the MailItem passed to Execute.
                mailItem = (MailItem)ns.GetItemFromID(_entryId, _storeId);

                if (mailItem.BodyFormat == OlBodyFormat.olFormatHTML)
                {
                    string htmlPrefix = HTMLPrefix(transferUrl);
                    string originalHtmlBody = mailItem.HTMLBody;

                    string strNewBody = mailItem.HTMLBody;
                    
                    // Captures the whole body element, from "<body" up to the first "</body>",
                    // across line breaks.
                    Match matchBody = Regex.Match(mailItem.HTMLBody, "<body.*?</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    
                    // Keep the original opening tag with its attributes. The next Replace turns it
                    // into a bare "<body>" so that a plain string search can find it and put it
                    // back followed by the prefix.
                    string strBody = Regex.Match(matchBody.ToString(), "<( )*body([^>])*>", RegexOptions.Singleline | RegexOptions.IgnoreCase).ToString();

                    // Normalises the opening tag in the captured body. For example, "<body
                    // lang=EN>x</body>" becomes "<body>x</body>", and the Replace that follows
                    // turns it into "<body lang=EN><p>prefix</p>x</body>".
                    strNewBody = Regex.Replace(matchBody.ToString(), "<( )*body([^>])*>", "<body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
              
                    string strInjection = strBody + "<p>" + htmlPrefix + "</p>";
                    strNewBody = strNewBody.Replace("<body>", strInjection);
                    
                    // The body is swapped out through a placeholder and then put back with a plain
                    // string Replace. Because of this, "$" sequences in the mail text are never
                    // read as regex substitution tokens.
                    originalHtmlBody = Regex.Replace(originalHtmlBody, "<body.*?</body>", "<fullHtmlBody>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    originalHtmlBody = originalHtmlBody.Replace("<fullHtmlBody>", strNewBody);
                    mailItem.HTMLBody = originalHtmlBody;

                }
                else
                {
                    string plainTextPrefix = PlainPrefix(transferUrl);
                    // In plain-text mails, the summary is simply put in front of the existing
                    // text.
                    mailItem.Body = plainTextPrefix + mailItem.Body;
                }
 

                att = mailItem.Attachments;

                // Walks backwards so that removing index i does not shift the indices still to be
                // visited. Attachments listed in skipAttachmentList stay on the mail.
                for (int i = att.Count; i >= 1; i--)
                {
                    Attachment attachment = att[i];
                    string attFileName = attachment.FileName;
                    Helper.ComRelease(attachment);
                    if (!skipAttachmentList.Exists(x => x == attFileName))
                    {
                        att.Remove(i);
                    }
                }

                recipients = mailItem.Recipients;

                int recipCount = recipients.Count;
                int recipPos = 0;

                int officeVersion = Helper.GetOfficeVersion();

                // With tracking on, each recipient gets a separate copy of the mail that carries
                // that recipient's own download link. Without tracking, the prepared mail is sent
                // once with the shared link.
                if (settings.tracking)
                {
                    Dorvelix.Util.log.WriteLine(string.Format("INFO: transfer {0}, tracking enabled, sending individual emails to {1} recipients", transferId, recipCount));
                    // Starts the dialog's count at 0 of recipCount. The count then moves up by one
                    // after each copy is sent.
                    _pd.UpdateRecipientProgress(0, recipCount);

                    foreach (Recipient recipient in recipients)
                    {
                        MailItem newMail = null; // used to send same email to all recipients
                        Recipients newRecipients = null; // one per instance of the email

                        recipPos++;

                        try
                        {
                            newMail = (MailItem)mailItem.Copy(); // create a copy of original email
                            newRecipients = newMail.Recipients; // and get the recipients

                            // Walks backwards for the same index-shifting reason. Any recipient
                            // whose Address matches the current one is kept, so duplicates of that
                            // address survive in the copy.
                            for (int i = newRecipients.Count; i >= 1; i--)
                            {
                                Recipient r = null;
                                try
                                {
                                    r = newRecipients[i];
                                    if (r.Address != recipient.Address)
                                    {
                                        // remove every other recipient - we're only going to send to one each time
                                        newRecipients.Remove(i);
                                    }
                                }
                                finally
                                {
                                    Helper.ComRelease(r);
                                }
                            }

                            string smtpRecipientAddress = GetSMTPAddress(recipient, officeVersion);
                            // Matches the recipient's SMTP address against the server's
                            // per-recipient links, ignoring case. If no address could be resolved,
                            // no match is attempted and the shared link stays in the copy.
                            TransferRecipient recipientTransferRecipient = !string.IsNullOrEmpty(smtpRecipientAddress) ? recipientLinks.FirstOrDefault(x => string.Equals(x.email, smtpRecipientAddress, StringComparison.InvariantCultureIgnoreCase)) : null;

                            if (recipientTransferRecipient != null)
                            {
                                Dorvelix.Util.log.WriteLine(string.Format("transfer {0}, replacing link from {1} to {2} for {3}", transferId, transferUrl, recipientTransferRecipient.downloadlink, recipientTransferRecipient.email));

                                if (mailItem.BodyFormat == OlBodyFormat.olFormatHTML)
                                {
                                    // Swaps the shared transfer URL, which the summary inserted,
                                    // for the individual link. This covers every occurrence,
                                    // including the download button and the "+N more" link.
                                    newMail.HTMLBody = newMail.HTMLBody.Replace(transferUrl, recipientTransferRecipient.downloadlink);
                                }
                                else
                                {
                                    newMail.Body = newMail.Body.Replace(transferUrl, recipientTransferRecipient.downloadlink);
                                }
                            }
                            else
                            {
                                Dorvelix.Util.log.WriteLine(string.Format("WARN: transfer {0}, could not find a recipient link for {1} / {2}", transferId, recipient.Address, smtpRecipientAddress));
                            }

                            // Each outgoing copy is marked with SetDorvelixIgnore before Send, as
                            // is the single mail in the branch without tracking.
                            Dorvelix.Util.Helper.SetDorvelixIgnore(newMail);
                            newMail.Send();

                            _pd.UpdateRecipientProgress(recipPos, recipCount);
                        }
                        finally
                        {
                            Helper.ComRelease(newRecipients);
                            Helper.ComRelease(newMail);
                            Helper.ComRelease(recipient);
                        }
                    } // end foreach recipient

                    // Since we send to all recipients, the original mail item is not sent - so remove it
                    mailItem.Delete();
                }
                else
                {
                    Dorvelix.Util.log.WriteLine(
                        $"INFO: transfer {transferId}, tracking disabled, keeping transferUrl {transferUrl} in email body for all recipients - and keeping also one physical email to all recipients");
                    Helper.SetDorvelixIgnore(mailItem);
                    mailItem.Send();
                }

                _pd.CloseMe();
                Dorvelix.Util.log.WriteLine(string.Format("INFO: transfer {0} complete. BytesUploaded: {1} | BytesTotal: {2}", transferId, uploader.BytesUploaded, uploader.BytesTotal));
            }
            finally
            {
                // Releases the COM objects and deletes the temp copies whether sending succeeded
                // or threw an exception.
                Helper.ComRelease(ns);
                Helper.ComRelease(mailItem);
                Helper.ComRelease(recipients);
                Helper.ComRelease(att);
                DeleteTempCopies();
            }
        }

        /// <summary>
        /// Builds a grey banner table with the company logo, or the default summary logo when no
        /// company logo is set, in its right-hand cell. The inner content is put in place of
        /// [CONTENT], and a "&lt;br/&gt;" separates the banner from the original body.
        /// </summary>
        private string HTMLPrefix(string transferUrl)
        {
            string logoUrl = string.IsNullOrWhiteSpace(settings.companyLogo) ? Properties.Resources.SummaryLogoUrl : settings.companyLogo;

			string table = $@"<table style=""background-color: #e3e6ea; width: 100%;"" cellpadding=""13"">
                    <tr>
                      <td>[CONTENT]</td>
                      <td width=""125"" style=""width: 125px;text-align: left; vertical-align:top;"">
                        <img src=""{logoUrl}"" width=""100"" />
                      </td>
                    </tr>
                  </table>";
            StringBuilder sb = new StringBuilder();



            // user has chosen to show all recipients
            if (ShowAllRecipients())
            {
                sb.AppendFormat(@"<table style =""width: 100%;"" cellpadding=""0"">
                    <tr>
                      <td style=""width: 25px; font-weight: bold; vertical-align: top;""><p class=MsoNormal>{0}:</p></td>
                      <td style=""padding-bottom: 20px;""><p class=MsoNormal>{1}</p></td>
                    </tr>
                  </table>", Properties.Resources.To, AllRecipientsListFormatted(transferUrl, true));
            }


            sb.Append(@"<table style=""width: 100%;"" cellpadding=""0"">");

            // FullFileList and Unset both produce the file list plus the download button. Custom
            // uses the user's template. Any other mode leaves the inner table empty, apart from
            // the optional "To:" row.
            if (settings.summaryMode == SummaryMode.FullFileList || settings.summaryMode == SummaryMode.Unset) // Full list was the default value in later versions, so it must have been the default if nothing was defined otherwise
            {
                sb.AppendFormat(@"<tr><td style=""padding-bottom: 10px;""><p class=MsoNormal>{0}</p></td></tr>",
                    FileList(true, true, settings.numberOfFiles));
                sb.AppendFormat(@"<tr><td>{0}</td></tr>", DownloadButton(Properties.Resources.DownloadButtonText, transferUrl, settings.buttonsColor, true));
            }
            else if (settings.summaryMode == SummaryMode.Custom)
            {
                sb.AppendFormat(@"<tr><td style=""padding-bottom: 10px;""><p class=MsoNormal>{0}</p></td></tr>",
                    GetCustomSummary(transferUrl, true));
            }

            sb.Append(@"</table>");
            return table.Replace("[CONTENT]", sb.ToString()) + "<br/>";
        }

        /// <summary>
        /// The plain-text version of HTMLPrefix, with the same sections in the same order. The bare
        /// transfer URL stands in for the button, and the result ends with a blank line before the
        /// original text.
        /// </summary>
        private string PlainPrefix(string transferUrl)
        {

            string mailbody = string.Empty;

            // user has chosen to show all recipients
            if (ShowAllRecipients())
            {
                mailbody += Properties.Resources.To + ": " + AllRecipientsListFormatted(transferUrl, false);
                mailbody += Environment.NewLine + Environment.NewLine;
            }

            if (settings.summaryMode == SummaryMode.FullFileList || settings.summaryMode == SummaryMode.Unset) // Full list was the default value in later versions, so it must have been the default if nothing was defined otherwise
            {
                mailbody += FileList(true, false, settings.numberOfFiles);
                mailbody += Environment.NewLine;
                mailbody += transferUrl;
                mailbody += Environment.NewLine;
            }
            else if (settings.summaryMode == SummaryMode.Custom)
            {
                mailbody += GetCustomSummary(transferUrl, false);
                mailbody += Environment.NewLine;
            }

            return mailbody + Environment.NewLine;
        }

        /// <summary>
        /// True only when the setting is on and at least one non-BCC recipient was collected. A
        /// mail addressed only through BCC therefore shows no "To:" line.
        /// </summary>
        private bool ShowAllRecipients()
        {
            return settings.showAllRecipients && nonBccRecipients != null && nonBccRecipients.Count > 0;
        }

        /// <summary>
        /// In HTML mode, any colour that is not "#" plus six hex digits, including null, falls back
        /// to the master green. In plain mode, only the link is returned.
        /// </summary>
        private string DownloadButton(string title, string link, string color, bool html)
        {
            if (html)
            {
                if (!IsHexColor(color))
                {
                    color = DorvelixMasterColor;
                }
                return string.Format(DownloadButtonTemplate, title, link, color);
            }
            return link;
        }

        /// <summary>
        /// HTML-encodes each entry because entries in the "Name &lt;address&gt;" form contain angle
        /// brackets. Entries are joined with "&lt;br/&gt;" in HTML and "; " in plain text.
        /// </summary>
        private string AllRecipientsListFormatted(string transferUrl, bool html)
        {
            string listOfRecipients = string.Empty;

            string separator = html ? "<br/>" : "; ";
            if (nonBccRecipients != null && nonBccRecipients.Count > 0)
            {
                var recipientsToShow = nonBccRecipients.Take(MAX_RECIPIENTS_TO_SHOW).Select(x => html ? WebUtility.HtmlEncode(x) : x).ToList();
                var recipientsLeftOut = nonBccRecipients.Count - recipientsToShow.Count;
                listOfRecipients = string.Join(separator, recipientsToShow); // No trailing separator, in order to easily skip it if 'and X others' is needed.

                if (recipientsLeftOut > 0)
                {
                    if (html)
                    {
                        // In HTML, the overflow count links to the transfer page, so
                        // individual-link replacement in tracking mode also rewrites this link.
                        listOfRecipients = listOfRecipients + $"<br/><a href=\"{transferUrl}\">+{recipientsLeftOut} more</a>";
                    }
                    else
                    {
                        listOfRecipients = listOfRecipients + $" and {recipientsLeftOut} others";
                    }
                }
            }

            return listOfRecipients;
        }

        /// <summary>
        /// Works on a copy of attachmentList, so truncating or clearing it never affects the list
        /// used for temp-file cleanup. A numberOfFiles of null or below zero lists all files, 0
        /// lists no names, and a positive value lists that many.
        /// </summary>
        private string FileList(bool withHeader, bool html, int? numberOfFiles = null)
        {
            var foldersOnly = false;
            var filesOnly = false;
            var foldersPresent = false;
            string newLine = html ? "<br/>" : Environment.NewLine;
            StringBuilder sb = new StringBuilder();



            List<FMFile> fmFileList = new List<FMFile>(attachmentList);

            if(numberOfFiles != null)
            {
                if (numberOfFiles == 0)
                {
                    // Zero mode sets foldersOnly, which skips the name list and the "more files"
                    // line. The header then ends with a period, for example "3 file(s) have been
                    // attached to this email."
                    foldersOnly = true;
                    fmFileList.Clear();
                }
                else if (numberOfFiles > 0)
                {
                    fmFileList = fmFileList.Take(numberOfFiles.Value).ToList();
                }
            }

            // If not zero files in summary, then build the list...
            if (foldersOnly)
            {
                filesOnly = true; // since foldersOnly == true
            }
            else
            {
                foreach (FMFile fmFile in fmFileList)
                {
                    string fmFileName;
                    if (fmFile.DisplayName != null && fmFile.DisplayName.EndsWith(".dorvelixfolder"))
                    {
                        foldersPresent = true;
                        // For a folder pointer, the temp copy's content is the folder path, so the
                        // displayed name is its last segment followed by "\ (folder)".
                        fmFileName = string.Format("{0}\\ (folder)", Path.GetFileName(File.ReadAllText(fmFile.File.FullName)));
                    }
                    else if (fmFile.DisplayName != null && fmFile.DisplayName.EndsWith(".dorvelix"))
                    {
                        filesOnly = true;
                        fmFileName = Path.GetFileName(File.ReadAllText(fmFile.File.FullName));
                    }
                    else
                    {
                        filesOnly = true;
                        fmFileName = fmFile.DisplayName;
                    }

                    if(html && fmFileName != null)
                    {
                        fmFileName = WebUtility.HtmlEncode(fmFileName);
                    }

                    sb.Append(fmFileName).Append(newLine);
                }
            }

            // Counts attachments whose names were cut off by the limit. For example, 7 attachments
            // with a limit of 5 give "+ 2 more files".
            int extraNumberOfFilesOmittedInSummary = foldersOnly ? 0 : (attachmentList.Count - fmFileList.Count);
            if (extraNumberOfFilesOmittedInSummary > 0)
            {
                if (html)
                {
                    sb.AppendFormat("<span style=\"color: #888\">+ {0} more files</span>", extraNumberOfFilesOmittedInSummary);
                }
                else
                {
                    sb.AppendFormat("+ {0} more files", extraNumberOfFilesOmittedInSummary);
                }

                sb.Append(newLine);
            }

            if (withHeader)
            {
                List<string> fileTypes = new List<string>();
                if (filesOnly)
                    fileTypes.Add("file(s)");
                    
                if (foldersPresent)
                    fileTypes.Add("folder(s)"); 


                // The count is the number of copied attachments, so a folder counts as one. The
                // types list can read "file(s) and folder(s)". A colon is used when names follow
                // and a period when none do.
                string withheader = string.Format("{0} {1} have been attached to this email{2}", attachmentList.Count, string.Join(" and ", fileTypes), (foldersOnly || fmFileList.Count == 0 ? "." : ":"));

                if (html)
                {
                    withheader = string.Format("<b>{0}</b>", withheader);
                }

                // The header is inserted at the front after the list is built, because the type
                // flags are only known once the loop has finished.
                sb.Insert(0, newLine);
                sb.Insert(0, withheader);
            }

            return sb.ToString();
        }

        private static bool IsHexColor(string color)
        {
            return color != null && colorRegex.IsMatch(color);
        }
        /// <summary>
        /// Fills the user's template placeholders and converts its line breaks to "&lt;br/&gt;" for
        /// HTML. A negative Days value becomes the "unlimited" text. TOTALSIZE is bytes divided by
        /// 1024 twice, with two decimals, so 5,242,880 bytes becomes "5.00 MB". FILELIST is
        /// rendered without its header.
        /// </summary>
        private string GetCustomSummary(string transferUrl, bool html)
        {
            string newLine = html ? "<br/>" : Environment.NewLine;
            return settings.customSummary.Replace(Environment.NewLine, newLine)
                .Replace("[FILECOUNT]", uploader.FileCount.ToString())
                .Replace("[DAYSAVAILABLE]", uploader.Days >= 0 ? uploader.Days.ToString() : Properties.Resources.UnlimitedDays)
                .Replace("[TOTALSIZE]", (uploader.BytesTotal / 1024f / 1024f).ToString("F2") + " MB")
                .Replace("[FILELIST]", FileList(false, html, settings.numberOfFiles))
                .Replace("[DOWNLOADBUTTON]", DownloadButton(Properties.Resources.DownloadButtonText, transferUrl, settings.buttonsColor, html))
                .Replace("[DOWNLOADLINK]", html ? $"<a href=\"{transferUrl}\">{transferUrl}</a>" : transferUrl );
        }
    }
}
