/*
 * Connects the application to Outlook through NetOffice COM automation, and to saved mail files
 * through MsgReader (.msg) and MimeKit (.eml). Mails, meetings, appointments, contacts and folders
 * become the application's MailItem, AppointmentInfo, ContactDto and OutlookFolder objects. Most
 * Outlook methods create their own Application, look items up by entry ID (often taken from the
 * explorer selection) and release COM objects in finally blocks. The async variants do this inside
 * Task.Run, after activating OutlookSecurityManager on the calling thread. The file readers fill
 * MailItem values directly, extract attachments into new temp directories and swallow read errors.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using MimeKit;
using MsgReader.Outlook;
using NetOffice;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using static Elledex.Mapi.ActionHolder;
using Attachment = NetOffice.OutlookApi.Attachment;
using Exception = System.Exception;
using Find = NetOffice.WordApi.Find;
using Message = MsgReader.Outlook.Storage.Message;
using OlMailItem = NetOffice.OutlookApi.MailItem;
using Recipient = NetOffice.OutlookApi.Recipient;
using Elledex.Mapi.Internal;

namespace Elledex.Mapi;

public static partial class OutlookExtensions
{
    /// <summary>
    /// Cache for GetAllAppointmentFoldersAsync: once it holds at least one folder, later calls
    /// return this same list without asking Outlook again; an empty list makes the next call
    /// rebuild it.
    /// </summary>
    private static List<OutlookFolder>? appointmentFolders;
    /// <summary>
    /// Placeholder text that can be put into a mail body to mark where signatures go; it is public
    /// and mutable, so every reader sees the current value.
    /// </summary>
    public static string ReplacementTXTSignatures = "{Signatures}";
    /// <summary>
    /// Placeholder that SetLetterTitleMailAndSetCursor and
    /// AddValueWithoutWordAtStartOrReplacementTXTPosition replace with the letter title; when it is
    /// absent, the title is put at the start of the body instead.
    /// </summary>
    public static string ReplacementTXTLetterTitle = "{AdrLetterTitle}";

    /// <summary>
    /// Cached result of CheckIsCorrectOutlookInstalled; null until the first call, after which the
    /// registry is not read again for the life of the process.
    /// </summary>
    private static bool? _isOutlookInstalled;

    /// <summary>
    /// Fully releases a COM runtime callable wrapper by calling Marshal.ReleaseComObject until the
    /// reference count reaches zero. Null or non-COM objects are left alone. Errors are passed to
    /// Save and not rethrown. The ref argument is set to null in every case.
    /// </summary>
    public static void ReleaseComObject(ref object? obj)
    {
        try
        {
            // Marshal.ReleaseComObject throws for non-COM objects, so plain .NET objects return
            // here before the loop.
            if (obj == null || !Marshal.IsComObject(obj)) return;
            var remainingCount = 0;

            do
            {
                // Each call lowers the wrapper count by one and returns what is left; a wrapper
                // handed out three times needs three calls, so the loop runs until 0 is returned.
                remainingCount = Marshal.ReleaseComObject(obj);
            } while (remainingCount > 0);
        }
        catch (SystemException exc)
        {
            exc.Save();
        }
        finally
        {
            // Runs even after an exception, so the caller's reference never points to a
            // half-released wrapper.
            obj = null;
        }
    }

    /// <summary>
    /// Extension form of ReleaseComObject for any type, used on nullable locals in finally blocks;
    /// a null value passes through untouched.
    /// </summary>
    public static void ReleaseCom<T>(this T obj)
    {
        // The value is boxed into a local, so only this copy is nulled; the caller's own variable
        // still refers to the released object.
        object? o = obj;
        ReleaseComObject(ref o);
    }

    /// <summary>
    /// True only for the two encrypted kinds; the (EncryptionKind)(-1) returned when the property
    /// is unreadable, and any other kind, give false.
    /// </summary>
    public static bool IsEncrypted(this OlMailItem obj)
    {
        var encrypt = obj.GetEncryptionKind();
        if (encrypt == EncryptionKind.EncryptedMicrosoft || encrypt == EncryptionKind.EncryptedStandard) return true;
        return false;
    }

    /// <summary>
    /// Reads an integer MAPI property through the PropertyAccessor and keeps only the remainder
    /// modulo 32. A raw value of 34 therefore maps to the same kind as 2. A missing or non-numeric
    /// property gives (EncryptionKind)(-1).
    /// </summary>
    public static EncryptionKind GetEncryptionKind(this OlMailItem obj)
    {
        if (int.TryParse(obj.GetMapiProperty("http://schemas.microsoft.com/mapi/proptag/0x6E010003")?.ToString(), out var ret))
            return (EncryptionKind)(ret % 32);
        return (EncryptionKind)(-1);
    }

    /// <summary>
    /// Wraps PropertyAccessor.GetProperty and turns every exception, such as a property that is not
    /// set on the item, into null. Every MAPI reader in this class relies on that null.
    /// </summary>
    public static object? GetMapiProperty(this OlMailItem obj, string mapiTag)
    {
        try
        {
            return obj.PropertyAccessor.GetProperty(mapiTag);
        }
        catch
        {
            // ignored
        }

        return null;
    }

    public static string? GetMapiPropertyAsString(this OlMailItem obj, string mapiTag)
    {
        // The as-cast also yields null when the property exists but is not a string.
        return obj.GetMapiProperty(mapiTag) as string;
    }

    public static string? GetMapiPropertyAsString(this Message obj, string mapiTag)
    {
        return obj.GetMapiProperty(mapiTag) as string;
    }

    /// <summary>
    /// Formats a binary property as hexadecimal: each byte becomes two upper-case digits via "X2"
    /// (0x0A gives "0A"), joined through ConcatWith. A missing or non-binary property yields an
    /// empty string rather than null.
    /// </summary>
    public static string GetBinaryMapiPropertyAsString(this OlMailItem obj, string mapiTag)
    {
        if (obj.GetMapiProperty(mapiTag) is not byte[] binary) return string.Empty;
        return binary.Select(x => x.ToString("X2")).ConcatWith("", "");
    }

    // ReSharper disable once InconsistentNaming
    public static void SetMapiProperty(this OlMailItem obj, string mapiTag, object value)
    {
        // Unlike GetMapiProperty, this does not catch errors; an invalid tag or value throws to
        // the caller.
        obj.PropertyAccessor.SetProperty(mapiTag, value);
    }

    /// <summary>
    /// Entry point taking the application's own MailItem; only its EntryID is used, and the work
    /// happens in a background task the caller does not wait for.
    /// </summary>
    public static void MarkOrDeleteMailInOutlook(this MailItem mail, bool deleteMail,
        bool disableOlFlagComplete)
    {
        MarkOrDeleteMailInOutlook(mail.EntryID, deleteMail, disableOlFlagComplete);
    }

    /// <summary>
    /// Starts a task that opens Outlook, finds the item by entry ID and, for mail or meeting items,
    /// flags it complete, adds the "OI" and "ElledexMail" yes/no user properties, marks it read and
    /// saves. It then deletes it if asked. Because the task is not returned, errors only reach
    /// exc.Save.
    /// </summary>
    private static void MarkOrDeleteMailInOutlook(string entryID, bool deleteMail, bool disableOlFlagComplete)
    {
        Task.Run(() =>
        {
            dynamic? item = null;
            try
            {
                using var app = new Application();
                item = app.Session.GetItemFromID(entryID);
                // Items of any other type, such as appointments, are loaded and then left
                // untouched.
                if (item is OlMailItem or MeetingItem)
                {
                    // Each of the three updates has its own try so that one failing property does
                    // not stop the others or the save below.
                    try
                    {
                        if (!disableOlFlagComplete)
                            item.FlagStatus = OlFlagStatus.olFlagComplete;
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        item.UserProperties.Add("OI", OlUserPropertyType.olYesNo).Value = true;
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        item.UserProperties.Add("ElledexMail", OlUserPropertyType.olYesNo).Value = true;
                    }
                    catch
                    {
                        // ignored
                    }

                    // The item is marked read and saved before any delete, so the flag and user
                    // properties are stored even when deletion is skipped or fails.
                    item.UnRead = false;
                    item.Save();
                    if (deleteMail)
                    {
                        // Folder names are compared against both the English and German sent
                        // folder names; a mail found in either is kept, and the return ends the
                        // task without reaching Delete.
                        if (item.Parent is MAPIFolder parentFolder && parentFolder.Name.EqualsAny("Sent Items",
                                "Gesendete Elemente"))
                            return; //do not delete in sent items folders
                        item.Delete();
                    }
                }
            }
            catch (Exception exc)
            {
                exc.Save();
            }
            finally
            {
                (item as IDisposable)?.Dispose();
            }
        });
    }

    /// <summary>
    /// Returns the address that identifies the other party of a saved .msg file. For an outgoing
    /// mail it returns the To recipients joined by "; ". For an incoming mail it returns the
    /// sender's email, falling back to the sender SMTP property. Any unreadable or invalid path, or
    /// a read error, gives an empty string.
    /// </summary>
    public static async Task<string> TryGetEMailAddressFromMSGFileAsync(string filePath)
    {
        // The extension check lower-cases the path and tests only its ending, so "Mail.MSG"
        // passes.
        if (filePath.IsEmptyOrWhiteSpace() || !File.Exists(filePath) || !filePath.ToLower().EndsWith("msg")) return string.Empty;
        var email = string.Empty;
        // Reading runs on a thread-pool thread; the lambda writes into the captured local, which
        // is read only after the await completes.
        await Task.Run(() =>
        {
            try
            {
                using var msg = new Message(filePath, FileAccess.Read);
                email = (msg.IsOutgoing()
                        ? msg.Recipients.Where(x => x.Type == RecipientType.To).Select(x => x.Email)
                            .ToArray().JoinNotNullOrEmpty("; ")
                        : msg.Sender?.Email.IfEmptyOrWhiteSpace(msg.GetSenderSmtpAddress()))!;
            }
            catch
            {
            }
        });
        return email;
    }

    /// <summary>
    /// Opens the .msg file only to read its subject. An empty subject becomes "Email" and is
    /// trimmed. Any read error gives an empty string, which callers can tell apart from the "Email"
    /// fallback. The two flags are not used here.
    /// </summary>
    public static string? GetSubjectFromMSGFile(string filePath, bool extractAttachments = false, bool fillBody = false)
    {
        _ = new MailItem();
        try
        {
            using var msg = new Message(filePath, FileAccess.Read);
            return msg.Subject.IfEmpty("Email")?.Trim();
        }
        catch
        {
            // ignored
        }

        return string.Empty;
    }

    /// <summary>
    /// Prefers the value parsed from the transport headers; only when it is empty or whitespace is
    /// the MAPI property read from the message.
    /// </summary>
    private static string? GetMsgId(string fromHeaders, Message msg, string mapiTag)
    {
        return fromHeaders.IsNotEmptyOrWhiteSpace()
            ? fromHeaders
            : msg.GetMapiProperty(mapiTag) as string;
    }

    /// <summary>
    /// Fills the threading identifiers of the MailItem. Message-ID, the first In-Reply-To entry and
    /// all References (space-separated) come from the headers when present, or otherwise from MAPI
    /// properties. An exception stops further assignments but is only saved.
    /// </summary>
    private static void SetMsgIds(MailItem mail, Message msg)
    {
        try
        {
            var msgHeader = msg.Headers;
            mail.MessageId = GetMsgId(msgHeader?.MessageId, msg, "1035001F");
            mail.InReplyTo = GetMsgId(msgHeader?.InReplyTo?.FirstOrDefault(),
                msg, "1042001F");
            // References with ids a and b become "a b"; an empty or missing list passes null so
            // the MAPI property is used.
            mail.References = GetMsgId(msgHeader?.References is { Count: > 0 }
                ? string.Join(" ", msgHeader.References)
                : null, msg, "1039001F");
        }
        catch (Exception exc)
        {
            exc.Save();
        }
    }

    /// <summary>
    /// A message counts as outgoing when it has no received date, or when the receiving address
    /// type is null. A draft or sent item saved from Outlook usually lacks both.
    /// </summary>
    internal static bool IsOutgoing(this Message msg)
    {
        return !msg.ReceivedOn.HasValue || msg.ReceivedBy.AddressType.IsNull();
    }

    /// <summary>
    /// Same modulo-32 reading as the Outlook variant, but the value is converted with the invariant
    /// culture. When the property is absent, the message type decides.
    /// </summary>
    internal static EncryptionKind GetEncryptionKind(this Message msg)
    {
        var mapi = msg.GetMapiProperty("6E010003");
        if (mapi != null
            && int.TryParse(Convert.ToString(mapi, CultureInfo.InvariantCulture), out var ret))
            return (EncryptionKind)(ret % 32);
        // without the MAPI property, message type 7 is treated as encrypted
        return msg.Type == (MessageType)7 ? EncryptionKind.EncryptedMicrosoft : (EncryptionKind)(-1);
    }

    /// <summary>
    /// Mirrors IsEncrypted for Outlook items: only the two encrypted kinds return true.
    /// </summary>
    internal static bool IsEncrypted(this Message msg)
    {
        var encrypt = msg.GetEncryptionKind();
        return encrypt == EncryptionKind.EncryptedMicrosoft || encrypt == EncryptionKind.EncryptedStandard;
    }

    /// <summary>
    /// Builds a MailItem from a saved .msg file without Outlook. Attachments are extracted only
    /// when asked for and the mail is not encrypted. Bodies are filled only when fillBody is true.
    /// Any exception is swallowed, so the caller may get a partly filled MailItem rather than an
    /// error.
    /// </summary>
    public static MailItem GetMailItemFromMSGFile(string filePath,
        bool extractAttachments = false, bool fillBody = false)
    {
        var mail = new MailItem();
        try
        {
            // The message is disposed when the try block ends, so every value needed from it is
            // copied into the MailItem first.
            using var msg = new Message(filePath, FileAccess.Read);
            var fallbackSubject = msg.Subject.IfEmpty("Email")?.Trim();
            mail.IsEncrypted = msg.IsEncrypted();
            if (extractAttachments && !mail.IsEncrypted)
                msg.ExtractAttachments()
                    .ForEach(x =>
                    {
                        mail.Attachments.Add(x);
                    });
            var fileInfo = filePath.CreateFileInfo();
            // The file length is cast to int, so the Size of a file over 2 GB would not be
            // correct.
            mail.Size = (int)fileInfo.Length;
            mail.SourceFilePath = filePath;
            mail.Subject = fallbackSubject;
            mail.DocumentSubject = fallbackSubject;
            mail.To = msg.Recipients.Where(x => x.Type == RecipientType.To).Select(x => x.Email).ToArray()
                .JoinNotNullOrEmpty("; ");
            mail.CC = msg.Recipients.Where(x => x.Type == RecipientType.Cc).Select(x => x.Email)
                .ToArray().JoinNotNullOrEmpty("; ");
            mail.BCC = msg.Recipients.Where(x => x.Type == RecipientType.Bcc).Select(x => x.Email)
                .ToArray().JoinNotNullOrEmpty("; ");
            mail.SenderEmailAddress = msg.GetSenderSmtpAddress();
            mail.SenderEmailAddress = msg.Sender?.Email;
            mail.SenderName = msg.Sender?.DisplayName;
            mail.HasAttachments = msg.HasAttachments();
            mail.IsOutgoing = msg.IsOutgoing();
            // ReceiveDate stays unset for outgoing messages; SendDate is copied either way.
            if (!mail.IsOutgoing) mail.ReceiveDate = msg.ReceivedOn?.DateTime;
            mail.SendDate = msg.SentOn?.DateTime;
            SetMsgIds(mail, msg);

            // Returning inside the using still disposes the message, and the finally-free return
            // skips only the body copy.
            if (!fillBody) return mail;
            mail.Body = msg.BodyText;
            mail.HtmlBody = msg.BodyHtml;
        }
        catch
        {
            // ignored
        }

        return mail;
    }

    /// <summary>
    /// async void: the caller cannot await it; an exception from lookup or Delete only goes to Save.
    /// </summary>
    public static async void DeleteOlItem(string eid)
    {
        // The lookup and delete run on a pool thread with a new Application; the COM item is
        // disposed in finally even when Delete fails.
        await Task.Run(() =>
        {
            dynamic? item = null;
            try
            {
                using var app = new Application();
                item = app.Session.GetItemFromID(eid);
                item.Delete();
            }
            catch (Exception exc)
            {
                exc.Save();
            }
            finally
            {
                (item as IDisposable)?.Dispose();
            }
        });
    }

    /// <summary>
    ///     A generator to loop through all mail attachments ( but can be limited to exclude hidden attachments( those are
    ///     usually base64)
    /// </summary>
    /// <param name="mail">The mail</param>
    /// <param name="excludeHiddenAttachments">set true to exclude any hidden attachments</param>
    /// <remarks>a(n) Attachment object that will need to be disposed, so make sure to do that after using the attachment </remarks>
    // ReSharper disable once InconsistentNaming
    public static IEnumerable<Attachment> GetAttachments(this OlMailItem mail, bool excludeHiddenAttachments = true)
    {
        // Returns before touching the Attachments collection when the mail has nothing to yield,
        // so no COM enumeration is started.
        if (!mail.HasAttachments(excludeHiddenAttachments)) yield break;
        // Enumerates the attachments lazily. Each attachment is disposed in finally as soon as the
        // consumer moves to the next one or stops iterating. Callers must therefore finish with an
        // attachment inside their loop body and not keep it for later.
        OlMailItem olMail = mail;
        try
        {
            foreach (Attachment item in olMail.Attachments)
                try
                {
                    // With excludeHiddenAttachments false every attachment is yielded; with true,
                    // only those IsHidden rejects are skipped.
                    if ((excludeHiddenAttachments && item.IsHidden()).Not()) yield return item;
                }
                finally
                {
                    item.Dispose();
                }
        }
        finally
        {
            // olMail is the same reference as mail, so the caller's item is never disposed here.
            if (olMail != mail)
                ((IDisposable?)olMail)?.Dispose();
        }
    }

    // ReSharper disable once InconsistentNaming
    public static IEnumerable<Message.Attachment> GetAttachmentsWithoutAttachedEmails(this Message mail,
        bool excludeHiddenAttachments = true)
    {
        // Same lazy, dispose-after-use pattern as GetAttachments, but over MsgReader attachments.
        if (!mail.HasAttachments(excludeHiddenAttachments)) yield break;
        Message olMail = mail;
        try
        {
            // Attachments holds both file attachments and embedded Message objects; only the file
            // attachments pass this filter.
            foreach (var item in olMail.Attachments.Where(x => x != null && x is Message.Attachment).Cast<Message.Attachment>())
                try
                {
                    if ((excludeHiddenAttachments && item.IsHidden()).Not()) yield return item;
                }
                finally
                {
                    item.Dispose();
                }
        }
        finally
        {
            if (olMail != mail)
                ((IDisposable?)olMail)?.Dispose();
        }
    }

    // ReSharper disable once InconsistentNaming
    public static IEnumerable<Message> GetAttachmentsOnlyAttachedEmails(this Message mail,
        bool excludeHiddenAttachments = true)
    {
        // Yields only embedded messages, each disposed when the consumer advances; the hidden
        // check applies only to the early exit, not to the items.
        if (!mail.HasAttachments(excludeHiddenAttachments)) yield break;
        Message olMail = mail;
        try
        {
            foreach (var item in olMail.Attachments.Where(x => x != null && x is Message).Cast<Message>())
                try
                {
                    //we do not check if it is hidden, because we want to add these attachments for message attachements!
                    yield return item;
                }
                finally
                {
                    item.Dispose();
                }
        }
        finally
        {
            if (olMail != mail)
                ((IDisposable?)olMail)?.Dispose();
        }
    }

    /// <summary>
    ///     Checks if a mail has attachments
    /// </summary>
    /// <param name="mail">The mail</param>
    /// <param name="excludeHiddenAttachments">set true to exclude any hidden attachments</param>
    public static bool HasAttachments(this OlMailItem mail, bool excludeHiddenAttachments = true)
    {
        // Decides in up to three steps. First, the hasattachment property sets the flag. Then,
        // when hidden attachments are excluded, a set named boolean property clears it. Finally,
        // the attachments are scanned. Example: property true, named property false, two
        // attachments both hidden gives false.
        var flag = false;
        try
        {
            try
            {
                // A missing property comes back as null, and Convert.ToBoolean(null) is false.
                flag = Convert.ToBoolean(
                    mail.GetMapiProperty("urn:schemas:httpmail:hasattachment")); //Check MAPI property
            }
            catch
            {
            }

            if (excludeHiddenAttachments && flag)
                // ReSharper disable once InconsistentNaming
                flag = Convert.ToBoolean(
                    mail.GetMapiProperty(
                        "http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/8514000B"))
                    .Not();

            if (excludeHiddenAttachments && flag)
                try
                {
                    // Returns true at the first visible attachment; false only after all were
                    // checked and found hidden.
                    foreach (Attachment item in mail.Attachments)
                        if (item.IsHidden().Not())
                            return true;

                    return false;
                }
                catch
                {
                }
        }
        catch (Exception exc)
        {
            exc.Save();
        }

        return flag;
    }

    public static bool HasAttachments(this Message mail, bool excludeHiddenAttachments = true)
    {
        var flag = false;
        try
        {
            // MsgReader lists attachments in memory, so Any() needs no property lookup.
            flag = mail.Attachments.Any();
            if (excludeHiddenAttachments && flag)
                try
                {
                    // An embedded Message in the list makes this cast throw; the catch then leaves
                    // the result at true.
                    foreach (var item in mail.Attachments)
                        if (((Message.Attachment)item).IsHidden().Not())
                            return true;

                    return false;
                }
                catch
                {
                }
        }
        catch (Exception exc)
        {
            exc.Save();
        }

        return flag;
    }

    /// <summary>
    ///     Determine if the attachement is hidden (likely a base64 image or converted email or the like...
    /// </summary>
    /// <param name="attachment">The attachment</param>
    /// <returns></returns>
    /// <remarks>
    ///     from
    ///     https://social.msdn.microsoft.com/Forums/office/en-US/16e9af23-c383-47f0-b019-00586c6f1ec0/detecting-hidden-attachments-via-outlook-vsto
    /// </remarks>
    public static bool IsHidden(this Message.Attachment attachment)
    {
        try
        {
            // Hidden, inline, contact-photo and .p7m attachments are all treated as hidden. The
            // file-name test is case-insensitive via ToLower, and a missing name becomes "" and
            // does not match. Example: "smime.P7M" is hidden.
            return attachment.Hidden || attachment.IsInline || attachment.IsContactPhoto ||
                   attachment.FileName.IfEmpty("").ToLower().EndsWith("p7m");
        }
        catch
        {
        }

        // Any exception while reading the attachment is treated as not hidden, so such attachments
        // are still listed and extracted.
        return false;
    }

    /// <summary>
    ///     Determine if the attachement is hidden (likely a base64 image or converted email or the like...
    /// </summary>
    /// <param name="attachment">The attachment</param>
    /// <returns></returns>
    /// <remarks>
    ///     from
    ///     https://social.msdn.microsoft.com/Forums/office/en-US/16e9af23-c383-47f0-b019-00586c6f1ec0/detecting-hidden-attachments-via-outlook-vsto
    /// </remarks>
    public static bool IsHidden(this Attachment attachment)
    {
        // A value above zero for the integer attachment property, or a name ending in p7m, marks
        // the attachment hidden. A property that cannot be read throws into the catch below and
        // counts as visible.
        try
        {
            //https://docs.microsoft.com/en-us/office/client-developer/outlook/mapi/pridatahidden-canonical-property
            return Convert.ToInt32(attachment.PropertyAccessor.GetProperty(
                "http://schemas.microsoft.com/mapi/proptag/0x37140003")) > 0 || attachment.FileName.IfEmpty("").ToLower().EndsWith("p7m");
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    ///     Extracts all attachments to a directory in a file path and returns a collection of all paths where files were saved
    /// </summary>
    /// <param name="mail">The mail</param>
    public static IEnumerable<string> ExtractAttachments(this OlMailItem mail)
    {
        // Saves every visible attachment into one temp directory and returns the paths in
        // enumeration order. The directory is created only for the first attachment, so a mail
        // without attachments leaves nothing on disk and returns an empty list.
        var paths = new List<string>();
        string? tempDirectory = null;
        foreach (var item in mail.GetAttachments())
        {
            if (tempDirectory == null) tempDirectory = NewAttachmentTempDirectory();
            // An empty or invalid file name becomes "Anhang" through ToSafeFileName, and the
            // combined path then passes through CheckFileExists before saving.
            var path = Path.Combine(tempDirectory, ToSafeFileName(item.FileName, "Anhang")).CheckFileExists();
            // SaveAsFile must run while the attachment is still alive; GetAttachments disposes it
            // once the loop moves on.
            item.SaveAsFile(path);
            paths.Add(path);
        }

        return paths;
    }

    public static IEnumerable<string> ExtractAttachments(this Message mail)
    {
        // File attachments and embedded messages share one lazily created directory; the file
        // attachments come first in the returned list.
        var paths = new List<string>();
        string? tempDirectory = null;
        foreach (var item in mail.GetAttachmentsWithoutAttachedEmails())
        {
            if (tempDirectory == null) tempDirectory = NewAttachmentTempDirectory();
            var path = Path.Combine(tempDirectory, ToSafeFileName(item.FileName, "Anhang")).CheckFileExists();
            item.SaveAsFile(path);
            paths.Add(path);
        }
        // now for the internal emails
        foreach (var item in mail.GetAttachmentsOnlyAttachedEmails())
        {
            if (tempDirectory == null) tempDirectory = NewAttachmentTempDirectory();
            // Embedded messages fall back to "Email.msg"; when a name is present it is used
            // unchanged, with no extension added.
            var path = Path.Combine(tempDirectory, ToSafeFileName(item.FileName, "Email.msg")).CheckFileExists();
            item.Save(path);
            paths.Add(path);
        }

        return paths;
    }

    /// <summary>
    /// Creates a new attachment temp directory and returns the new directory path
    /// </summary>
    /// <returns></returns>
    internal static string NewAttachmentTempDirectory()
    {
        // GetRandomFileName makes a new name under the user's temp path, so each call returns a
        // separate directory and attachments from different mails cannot overwrite each other.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(path);
        return path;
    }

    public static void SaveAsFile(this Message.Attachment attachment, string filePath)
    {
        // Writes the attachment bytes in one call, replacing any existing file at that path.
        File.WriteAllBytes(filePath, attachment.Data);
    }

    /// <summary>
    /// Saves an Outlook mail or meeting as MHTML next to the given path and hands both paths to the
    /// ConvertToPdf handler. Example: path "Mail.msg" becomes "Mail.mht" for the MHTML and
    /// "Mail.pdf" for the returned path. Errors from SaveAs or the handler reach the caller.
    /// </summary>
    private static string SaveAsPdfInternal(object item, string path)
    {
        dynamic olItem = item;
        try
        {
            var htmlTempFileName = Path.ChangeExtension(path, "mht");
            olItem.SaveAs(htmlTempFileName, OlSaveAsType.olMHTML);
            var pdfPath = Path.ChangeExtension(path, "pdf");
            // The converter receives the mht file just written; the
            // returned pdf path depends on the handler creating it, and a null handler yields a
            // path with no file.
            ConvertToPdf?.Invoke(htmlTempFileName, pdfPath, olItem.Subject);
            return pdfPath;
        }
        finally
        {
            // olItem is the same object as item, so the caller's COM object is not disposed here.
            if (olItem != item)
                olItem.Dispose();
        }
    }

    public static string SaveAsPdfUNTESTED(this OlMailItem obj, string path)
    {
        return SaveAsPdfInternal(obj, path);
    }

    public static string SaveAsPdfUNTESTED(this MeetingItem obj, string path)
    {
        return SaveAsPdfInternal(obj, path);
    }

    /// <summary>
    /// Collects one address per recipient, optionally only for one recipient type (To, CC or BCC).
    /// The SMTP property is preferred. When reading it throws, the recipient's display name is used
    /// instead, so the list can mix addresses and names. A failure while enumerating ends the list
    /// early and is only saved.
    /// </summary>
    private static IEnumerable<string> GetSMTPAddressesInternal(object item, OlMailRecipientType? recType = null)
    {
        var addresses = new List<string>();
        try
        {
            foreach (var oRecip in ((dynamic)item).Recipients)
            {
                // A null recType keeps every recipient; otherwise only exact type matches pass.
                if (!recType.IsNull() && (OlMailRecipientType)oRecip.Type != recType) continue;
                try
                {
                    var addr = (string)oRecip.PropertyAccessor.GetProperty(
                        "http://schemas.microsoft.com/mapi/proptag/0x39FE001E").ToString();

                    // Empty or whitespace values are dropped so the later "; " join has no empty
                    // slots.
                    if (addr.IsNotEmptyOrWhiteSpace())
                        addresses.Add(addr);
                }
                catch
                {
                    if (((string)oRecip.Name).IsNotEmpty())
                        addresses.Add(oRecip.Name);
                }
            }
        }
        catch (Exception exc)
        {
            exc.Save();
        }

        return addresses;
    }

    /// <summary>
    /// Typed entry points for mails and meetings; both share the late-bound implementation, because
    /// the two COM interfaces expose Recipients separately.
    /// </summary>
    public static IEnumerable<string> GetSMTPAddresses(this OlMailItem mail, OlMailRecipientType? recType = null)
    {
        return GetSMTPAddressesInternal(mail, recType);
    }

    public static IEnumerable<string> GetSMTPAddresses(this MeetingItem mail, OlMailRecipientType? recType = null)
    {
        return GetSMTPAddressesInternal(mail, recType);
    }

    /// <summary>
    /// Returns the recipient's SMTP property, or its display name when reading fails. A property
    /// that reads fine but is not a string gives null, not the name.
    /// </summary>
    public static string? GetSmtpAddress(this Recipient? obj)
    {
        try
        {
            return obj?.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E") as string;
        }
        catch
        {
        }

        return obj?.Name;
    }

    public static string? GetSmtpAddress(this AddressEntry? obj)
    {
        try
        {
            // Plain SMTP entries already carry the address, so no property lookup is needed for
            // them.
            if (obj?.AddressEntryUserType == OlAddressEntryUserType.olSmtpAddressEntry) return obj?.Address;

            return obj?.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E") as string;
        }
        catch
        {
        }

        // Exchange or other entries whose property read throws fall back to the display name; a
        // null entry gives null throughout.
        return obj?.Name;
    }

    // ReSharper disable once InconsistentNaming
    public static string? GetSmtpAddress(this Message.Sender? obj)
    {
        try
        {
            return obj?.Email;
        }
        catch
        {
        }

        return obj?.DisplayName;
    }

    /// <summary>
    ///     Get the Sender SMTP mail address
    /// </summary>
    /// <param name="obj">The mailitem</param>
    /// <remarks>Can be null</remarks>
    public static string? GetSenderSmtpAddress(this OlMailItem? obj)
    {
        // Reads the sender SMTP MAPI property first and falls back through IfEmpty to the Sender
        // address entry. For Exchange senders that entry path may give an SMTP property or a
        // display name.
        if (obj == null) return null;
        var mapiSenderEmail = obj.GetMapiPropertyAsString("http://schemas.microsoft.com/mapi/proptag/0x5D02001F");
        return mapiSenderEmail.IfEmpty(obj.Sender?.GetSmtpAddress());
    }

    // ReSharper disable once InconsistentNaming
    public static string? GetSenderSmtpAddress(this Message? obj)
    {
        if (obj == null) return null;
        var mapiSenderEmail = obj.GetMapiPropertyAsString("http://schemas.microsoft.com/mapi/proptag/0x5D02001F");
        return mapiSenderEmail.IfEmpty(obj.Sender?.GetSmtpAddress());
    }

    /// <summary>
    /// Decides whether a mail was sent by the user, in order. First, its parent folder is the
    /// store's default sent folder, skipped for public folder stores, which gives true. Second, the
    /// folder name contains "eingang", which gives false. Otherwise the result is true when no
    /// ReceivedByEntryID is set. Each step's exceptions are only saved, and the next step still
    /// runs.
    /// </summary>
    public static bool IsSentMail(this OlMailItem mail)
    {
        MAPIFolder? parentFolder = null;
        MAPIFolder? sentMailFolder = null;
        try
        {
            try
            {
                parentFolder = mail.Parent as MAPIFolder;
                if (parentFolder.IsNotNull() && !parentFolder!.Store!.ExchangeStoreType!.EqualsAny(
                        OlExchangeStoreType.olExchangePublicFolder))
                {
                    sentMailFolder = parentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                    // Folders are compared by EntryID, so a renamed or localized sent folder is
                    // still recognised.
                    if (parentFolder.EntryID == sentMailFolder?.EntryID)
                        return true;
                }
            }
            catch (Exception exc)
            {
                exc.Save();
            }

            try
            {
                if (parentFolder!.Name.ContainsEquivalenceTo("eingang")) return false;
            }
            catch (Exception exc)
            {
                exc.Save();
            }

            // Mails that were received carry the receiver's entry ID; an empty one is taken as
            // sent.
            return mail.ReceivedByEntryID.IsEmptyOrWhiteSpace();
        }
        catch (Exception exc)
        {
            exc.Save();
        }
        finally
        {
            // Both folder wrappers were obtained here and are disposed on every path, including
            // the early returns above.
            parentFolder?.Dispose();
            sentMailFolder?.Dispose();
        }

        return false;
    }

    /// <summary>
    /// Returns the entry IDs of the items selected in the active explorer, dropping items without
    /// one. It then clears that selection unless noClearSelection is true. When no Application is
    /// passed, one is created and disposed here.
    /// </summary>
    public static IEnumerable<string> GetEntryIdsFromExplorerSelection(this Application? olApp,
        bool noClearSelection = false)
    {
        var appIsNull = olApp.IsNull();
        if (appIsNull)
            olApp = new Application();

        var explorer = olApp!.ActiveExplorer();
        try
        {
            // Selected items without an entry ID are dropped; a missing explorer gives null, which
            // callers must check.
            // Read now: the selection is cleared in finally, before a lazy query would run.
            return explorer?.Selection.Select(x => (string)((dynamic)x).EntryID).IgnoreNulls().ToList();
        }
        finally
        {
            try
            {
                if (!noClearSelection)
                    explorer!.ClearSelection();
            }
            catch (Exception exc)
            {
                exc.Save();
            }

            // Only an Application created inside this method is disposed; a passed-in one stays
            // owned by the caller.
            if (appIsNull)
                olApp.Dispose();
        }
    }

    /// <summary>
    /// The security manager is activated on the caller's thread before the pool thread starts; this
    /// call clears the selection.
    /// </summary>
    public static Task<IEnumerable<string>> GetEmailEntryIdsFromExplorerSelectionAsync()
    {
        OutlookSecurityManager.ActivateSecurityManagerWithOutlookApp();
        return Task.Run(() => GetEntryIdsFromExplorerSelection(null));
    }

    /// <summary>
    /// Converts each selected mail or meeting into a MailItem saved as a temp .msg file. Other
    /// selected item types are skipped. Each COM item is released by GetMailItemFromOlItem because
    /// releaseComObj is true.
    /// </summary>
    public static async Task<List<MailItem>> GetMailItemListFromSelectionAsync(bool extractAttachments = false,
        bool noClearSelection = false, bool fillBody = false)
    {
        OutlookSecurityManager.ActivateSecurityManagerWithOutlookApp();
        return await Task.Run(() =>
        {
            var mailItems = new List<MailItem>();
            using (var app = new Application())
            {
                var eids = app.GetEntryIdsFromExplorerSelection(noClearSelection)?.ToArray();
                if (eids == null)
                    return mailItems;
                foreach (var eid in eids)
                {
                    var item = app.Session.GetItemFromID(eid);
                    switch (item)
                    {
                        case OlMailItem item1:
                            // A save problem inside GetMailItemFromOlItem throws out of the loop,
                            // faulting the returned task for the whole selection.
                            mailItems.Add(item1.GetMailItemFromOlItem(MailSaveType.Msg,
                                extractAttachments, true, fillBody));
                            break;
                        case MeetingItem item2:
                            mailItems.Add(item2.GetMailItemFromOlItem(MailSaveType.Msg,
                                extractAttachments, true, fillBody));
                            break;
                    }
                }
            }

            return mailItems;
        });
    }

    /// <summary>
    /// Creates one AppointmentInfo per selected appointment; items of other types are ignored, and
    /// each appointment is disposed once its info has been built.
    /// </summary>
    public static async Task<List<AppointmentInfo>> GetOlAppointmentListFromSelectionAsync(bool noClearSelection = false)
    {
        OutlookSecurityManager.ActivateSecurityManagerWithOutlookApp();
        return await Task.Run(() =>
        {
            var resultList = new List<AppointmentInfo>();
            using (var app = new Application())
            {
                // A missing explorer gives no entry IDs, so the list stays empty.
                foreach (var eid in app.GetEntryIdsFromExplorerSelection(noClearSelection)?.ToArray() ?? Array.Empty<string>())
                {
                    var item = app.Session.GetItemFromID(eid) as AppointmentItem;
                    if (item != null)
                    {
                        resultList.Add(new AppointmentInfo(item));
                        item.Dispose();
                    }
                }
            }

            return resultList;
        });
    }

    /// <summary>
    /// Builds a ContactDto for each selected contact. Each item has its own try, so a contact that
    /// fails to load or convert is skipped without stopping the rest.
    /// </summary>
    public static async Task<List<ContactDto>> GetOlContactListFromSelectionAsync(bool noClearSelection = false)
    {
        OutlookSecurityManager.ActivateSecurityManagerWithOutlookApp();
        return await Task.Run(() =>
        {
            var contacts = new List<ContactDto>();
            using (var app = new Application())
            {
                var eids = app.GetEntryIdsFromExplorerSelection(noClearSelection)?.ToArray();
                if (eids == null)
                    return contacts;

                foreach (var eid in eids)
                {
                    ContactItem? item = null;
                    try
                    {
                        item = app.Session.GetItemFromID(eid) as ContactItem;
                        // Continue still runs the finally below; item is null there, so nothing is
                        // disposed.
                        if (item is null) continue;

                        var itemDTO = item.GetContactDTO();
                        if (itemDTO != null)
                            contacts.Add(itemDTO);
                    }
                    catch
                    {
                        // ignored
                    }
                    finally
                    {
                        try
                        {
                            item?.Dispose();
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }

            return contacts;
        });
    }

    /// <summary>
    /// Returns live Outlook mail objects rather than copies, so the caller owns them and must
    /// dispose them. The selection is left unchanged.
    /// </summary>
    public static async Task<List<OlMailItem>> GetOLMailItemsFromSelectionAsync()
    {
        OutlookSecurityManager.ActivateSecurityManagerWithOutlookApp();
        return await Task.Run(() =>
        {
            var mailItems = new List<OlMailItem>();
            using (var app = new Application())
            {
                foreach (var eid in app.GetEntryIdsFromExplorerSelection(true)?.ToArray() ?? Array.Empty<string>())
                {
                    var item = app.Session.GetItemFromID(eid) as OlMailItem;
                    if (item != null)
                        mailItems.Add(item);
                }
            }

            return mailItems;
        });
    }

    /// <summary>
    /// Saves an Outlook mail to a temp file named after its subject, as .msg or PDF, and copies its
    /// metadata into a new MailItem that owns that file. PDF forces attachment extraction.
    /// Encrypted mails saved as .msg skip it. A zero-length .msg throws an IOException with a
    /// German message after attachments were already extracted.
    /// </summary>
    public static MailItem GetMailItemFromOlItem(this OlMailItem olMail, MailSaveType saveAs,
        bool extractAttachments, bool releaseComObj, bool fillBody = false)
    {
        var mail = new MailItem();
        OlMailItem? clonedItM = null;
        try
        {
            OutlookSecurityManager.ActivateSecurityManager(olMail?.Application);
            var entryId = olMail!.EntryID;
            var fallbackSubject = olMail.Subject.IfEmpty("Email")?.Trim();
            // The temp path is built from the trimmed subject, or from "Email" when the subject is
            // empty, through GetTempMsgFileName.
            var tempMsgPath = fallbackSubject?.GetTempMsgFileName();
            var fileSizeAllowed = 0;
            var emailHasAttachmentsTooBig = false;
            if (saveAs == MailSaveType.Pdf) extractAttachments = true;
            mail.IsEncrypted = olMail.IsEncrypted();
            if (mail.IsEncrypted && (saveAs == MailSaveType.Msg)) extractAttachments = false;
            // clonedItM always ends up as the same object as olMail, so the finally block never
            // disposes it separately.
            if (clonedItM.IsNull()) //to allow edit of attachments
                clonedItM = olMail;

            if (extractAttachments)
                clonedItM.ExtractAttachments()
                    .ForEach(x =>
                    {
                        mail.Attachments.Add(x);
                    });

            // fileSizeAllowed is 0 at this point, so this block always runs and the item is always
            // written to disk.
            if (fileSizeAllowed == 0) //do not save if file size is to big...
            {
                FileInfo? file = null;
                switch (saveAs)
                {
                    case MailSaveType.Msg:
                        clonedItM.SaveAs(tempMsgPath, OlSaveAsType.olMSGUnicode);
                        file = tempMsgPath.CreateFileInfo();
                        if (file.Length == 0)
                            throw new IOException(
                                @"Es gab ein Problem beim Speichern der E-Mail!{0}{0}Betreff: {1}".FormatWith(
                                    Environment.NewLine, fallbackSubject));
                        break;
                    case MailSaveType.Pdf:
                        // For PDF the returned path replaces the .msg path, so SourceFilePath
                        // below points at the PDF file that the ConvertToPdf handler was expected
                        // to create.
                        tempMsgPath = clonedItM.SaveAsPdfUNTESTED(tempMsgPath);
                        file = tempMsgPath.CreateFileInfo();
                        break;
                }

                // Only set when a file was produced; for an unknown saveAs value Size keeps its
                // default.
                if (file != null) mail.Size = (int)file.Length;
            }

            mail.SourceFilePath = tempMsgPath;
            // Marks the temp file as belonging to this MailItem, in contrast to the MSG and EML
            // readers, which point at the caller's file.
            mail.OwnsSourceFile = true;
            mail.Subject = fallbackSubject;
            mail.DocumentSubject = fallbackSubject;
            mail.To = olMail.GetSMTPAddresses(OlMailRecipientType.olTo).ToArray().JoinNotNullOrEmpty("; ");
            mail.CC = olMail.GetSMTPAddresses(OlMailRecipientType.olCC).ToArray().JoinNotNullOrEmpty("; ");
            mail.SenderEmailAddress = olMail.GetSenderSmtpAddress();
            mail.SenderName = olMail.SenderName;
            // Uses the default exclusion of hidden attachments, so a mail with only inline images
            // reports false.
            mail.HasAttachments = !emailHasAttachmentsTooBig && olMail.HasAttachments();
            mail.EntryID = entryId;
            mail.IsOutgoing = olMail.IsSentMail();
            if (!mail.IsOutgoing) mail.ReceiveDate = olMail.ReceivedTime;
            mail.SendDate = olMail.SentOn;
            mail.MessageId = olMail.GetMapiPropertyAsString("http://schemas.microsoft.com/mapi/proptag/0x1035001F");
            mail.InReplyTo = olMail.GetMapiPropertyAsString("http://schemas.microsoft.com/mapi/proptag/0x1042001F");
            mail.References = olMail.GetMapiPropertyAsString("http://schemas.microsoft.com/mapi/proptag/0x1039001F");

            if (!fillBody) return mail;
            mail.Body = olMail.Body;
            mail.HtmlBody = olMail.HTMLBody;
        }
        finally
        {
            if (clonedItM != olMail)
                clonedItM?.Dispose();
            // With releaseComObj true, the caller's COM item is disposed even when an exception
            // leaves this method.
            if (releaseComObj)
                olMail?.Dispose();
        }

        return mail;
    }

    /// <summary>
    /// Meeting-item counterpart of the mail conversion: it saves the item the same way but always
    /// reports IsOutgoing as true and HasAttachments as false. It never extracts attachments, takes
    /// the sender address straight from SenderEmailAddress and copies only the plain-text body.
    /// </summary>
    public static MailItem GetMailItemFromOlItem(this MeetingItem olMail, MailSaveType saveAs,
        bool extractAttachments, bool releaseComObj, bool fillBody = false)
    {
        var mail = new MailItem();
        MeetingItem? clonedItM = null;
        try
        {
            OutlookSecurityManager.ActivateSecurityManager(olMail?.Application);
            var entryId = olMail!.EntryID;
            var fallbackSubject = olMail!.Subject.IfEmpty("Email")?.Trim();
            var tempMsgPath = fallbackSubject?.GetTempMsgFileName();
            var fileSizeAllowed = 0;
            if (saveAs == MailSaveType.Pdf) extractAttachments = true;
            if (clonedItM.IsNull()) //to allow edit of attachments
                clonedItM = olMail;

            if (fileSizeAllowed == 0) //do not save if file size is to big...
            {
                FileInfo? file = null;
                switch (saveAs)
                {
                    case MailSaveType.Msg:
                        clonedItM.SaveAs(tempMsgPath, OlSaveAsType.olMSGUnicode);
                        file = tempMsgPath.CreateFileInfo();
                        if (file.Length == 0)
                            throw new IOException(
                                @"Es gab ein Problem beim Speichern der E-Mail!{0}{0}Betreff: {1}".FormatWith(
                                    Environment.NewLine, fallbackSubject));
                        break;
                    case MailSaveType.Pdf:
                        tempMsgPath = clonedItM.SaveAsPdfUNTESTED(tempMsgPath);
                        file = tempMsgPath.CreateFileInfo();
                        break;
                }

                if (file != null) mail.Size = (int)file.Length;
            }

            mail.SourceFilePath = tempMsgPath;
            mail.OwnsSourceFile = true;
            mail.Subject = fallbackSubject;
            mail.DocumentSubject = fallbackSubject;
            mail.To = olMail.GetSMTPAddresses(OlMailRecipientType.olTo).ToArray().JoinNotNullOrEmpty("; ");
            mail.CC = olMail.GetSMTPAddresses(OlMailRecipientType.olCC).ToArray().JoinNotNullOrEmpty("; ");
            mail.SenderEmailAddress = olMail.SenderEmailAddress;
            mail.SenderName = olMail.SenderName;
            mail.HasAttachments = false;
            mail.EntryID = entryId;
            // With IsOutgoing set to true, the ReceiveDate assignment on the next line never runs
            // for meetings.
            mail.IsOutgoing = true;
            if (!mail.IsOutgoing) mail.ReceiveDate = olMail.ReceivedTime;
            mail.SendDate = olMail.SentOn;
            if (fillBody) mail.Body = olMail.Body; //no html body here
        }
        finally
        {
            if (clonedItM != olMail)
                clonedItM?.Dispose();
            if (releaseComObj)
                olMail?.Dispose();
        }

        return mail;
    }

    /// <summary>
    /// Puts a greeting line at the top of a mail body, or in place of the letter-title placeholder,
    /// and leaves the cursor after it. Items edited through Word take the Word path. Items without
    /// a Word document get the HTML text instead, through
    /// AddValueWithoutWordAtStartOrReplacementTXTPosition. Errors are saved, and COM objects are
    /// released in finally.
    /// </summary>
    public static void SetLetterTitleMailAndSetCursor(this OlMailItem olMailItem, string letterTitle, bool trennLinie = false)
    {
        NetOffice.WordApi.Application? wordApp = null;
        NetOffice.WordApi.Document? word = null;
        NetOffice.WordApi.Selection? selection = null;
        Find? find = null;
        try
        {
            if (letterTitle.IsEmpty()) letterTitle = @"Sehr geehrte Damen und Herren";
            var oldBodyFormat = olMailItem.BodyFormat;
            word = olMailItem.TryGetWordDocumentBody();
            // The title gets a comma and two line breaks, so "Hallo" becomes "Hallo,\n\n" before
            // it is inserted.
            letterTitle = "{0},{1}{1}".FormatWith(letterTitle, "\n");
            if (word.IsNull()) //StandardForm
            {
                olMailItem.AddValueWithoutWordAtStartOrReplacementTXTPosition(letterTitle, ReplacementTXTLetterTitle);
                return;
            }

            var replaced = false;
            find = word?.Content?.Find;
            find!.Text = ReplacementTXTLetterTitle;
            find.ClearFormatting();
            // Searches forward for the placeholder (the seventh argument is Forward). At the first
            // hit, the matching text is selected by its index in the content, replaced with the
            // title, and the cursor is collapsed to its end. The return then skips the body-format
            // handling below, while finally still releases the COM objects.
            while (find.Execute(null, null, null, null, null, null, true))
            {
                var start = word!.Content.Text.IndexOf(find.Text);
                word.Application.Selection.Start = start;
                word.Application.Selection.End =
                    start + find.Text.Length;
                word.Application.Selection.Text = letterTitle;
                word.Application.Selection.Start =
                    word.Application.Selection.End;
                replaced = true;
                return;
            }

            if (!replaced)
            {
                // Without a placeholder, the title is inserted at the very start, and the
                // selection start is set to the title length so the cursor lands right after the
                // greeting.
                word!.Range().InsertBefore(letterTitle);
                {
                    wordApp = word.Application;
                    selection = wordApp.Selection;
                    if (selection.IsNotNull())
                    {
                        selection.Start = letterTitle.Length;
                        // With a separator requested, the code inserts three line breaks, then a
                        // horizontal line, then two more breaks. The cursor is then moved back to
                        // just after the title.
                        if (trennLinie)
                        {
                            selection.Range.InsertAfter("{0}{0}{0}".FormatWith("\n"));
                            selection.Start = letterTitle.Length + "{0}{0}{0}".FormatWith("\n").Length;
                            selection.InlineShapes.AddHorizontalLineStandard();
                            selection.Range.InsertAfter("{0}{0}".FormatWith("\n"));
                            selection.Start = letterTitle.Length;
                        }

                        selection.End = letterTitle.Length;
                    }
                }
            }

            // Mails whose subject starts with one of the four Elledex status prefixes are switched
            // to HTML here. A rich-text mail instead has its attachment positions set after the
            // body text. In both cases the line at the end restores the format the mail had on
            // entry.
            if (olMailItem.BodyFormat != OlBodyFormat.olFormatHTML &&
                (olMailItem.Subject!.StartsWith(@"Elledex aktualisiert") ||
                 olMailItem.Subject.StartsWith(@"Elledex erledigt") ||
                 olMailItem.Subject.StartsWith(@"Elledex zuständig") ||
                 olMailItem.Subject.StartsWith(@"Elledex Info")))
                olMailItem.BodyFormat = OlBodyFormat.olFormatHTML;
            else if (oldBodyFormat == OlBodyFormat.olFormatRichText)
            {
                var ipos = 0;
                foreach (Attachment att in olMailItem.Attachments)
                {
                    // Each attachment's position is one past the body length plus its index,
                    // placing the attachments in order after the text; it is applied only when no
                    // Word document exists.
                    var bodyOuter = 1 + ipos;
                    try
                    {
                        bodyOuter += olMailItem.Body.Length;
                    }
                    catch
                    {
                        // ignored
                    }

                    if (word.IsNull()) att.Position = bodyOuter;
                    ipos += 1;
                }
            }

            if (olMailItem.BodyFormat != oldBodyFormat) olMailItem.BodyFormat = oldBodyFormat;
        }
        catch (Exception exc)
        {
            exc.Save();
        }
        finally
        {
            //important! else memory leaks
            find.ReleaseCom();
            selection.ReleaseCom();
            word.ReleaseCom();
            wordApp.ReleaseCom();
        }
    }

    /// <summary>
    /// Inserts HTML into a mail body without Word. When the placeholder occurs, its first
    /// occurrence is replaced with value. Otherwise value is prepended, wrapped in a small Calibri
    /// DIV. A null mail or null HTMLBody does nothing.
    /// </summary>
    public static void AddValueWithoutWordAtStartOrReplacementTXTPosition(this OlMailItem olMailItem, string value, string replacementTXT = "")
    {
        if (olMailItem == null || olMailItem.HTMLBody == null) return;
        var bodyHtml = olMailItem.HTMLBody;
        if (replacementTXT.IsNotEmptyOrWhiteSpace() && bodyHtml.Contains(replacementTXT))
        {
            // The index is taken from the item shown in the active inspector, so the splice lines
            // up only when that item's HTML equals this mail's body.
            var idx = ((OlMailItem)olMailItem.GetInspector.CurrentItem).HTMLBody.IndexOf(replacementTXT);
            bodyHtml = bodyHtml.Substring(0, idx) + value + bodyHtml.Substring(idx + replacementTXT.Length);
            olMailItem.HTMLBody = bodyHtml;
            return;
        }

        olMailItem.HTMLBody = @"<DIV><FONT size=2 face=Calibri>" + value + "</FONT></DIV>" +
                            olMailItem.HTMLBody;
    }

    /// <summary>
    /// Selects which recipient line SetOrAddAddressIntoActiveMail reads and writes.
    /// </summary>
    public enum MailAddressType
    {
        To,

        Cc,

        Bcc
    }

    /// <summary>
    /// Merges semicolon-separated addresses into the To, CC or BCC line of the mail open in the
    /// active inspector. Entries are trimmed, blanks dropped and duplicates removed
    /// case-insensitively, keeping the first spelling and the original order. Example: existing "a;
    /// B" plus "b;c" gives "a; B; c". Without an open mail nothing happens.
    /// </summary>
    public static void SetOrAddAddressIntoActiveMail(string addresses,
        MailAddressType type = MailAddressType.To)
    {
        using (var app = new Application())
        {
            var activeInspec = app.ActiveInspector();
            if (activeInspec == null) return;
            if (activeInspec.CurrentItem is not OlMailItem item) return;
            List<string> itemAddresses, newAddresses, AllAddresses;
            string itemAdressesAsString;
            switch (type)
            {
                case MailAddressType.To:
                    itemAdressesAsString = item.To;
                    break;
                case MailAddressType.Cc:
                    itemAdressesAsString = item.CC;
                    break;
                case MailAddressType.Bcc:
                    itemAdressesAsString = item.BCC;
                    break;
                default:
                    itemAdressesAsString = "";
                    break;
            }

            // A null recipient line or null input becomes an empty list, so either side may be
            // missing.
            itemAddresses = itemAdressesAsString?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList() ?? [];
            newAddresses = addresses?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList() ?? [];
            itemAddresses.AddRange(newAddresses);
            AllAddresses = itemAddresses.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var adressesAsString = string.Join("; ", AllAddresses);
            switch (type)
            {
                case MailAddressType.To:
                    item.To = adressesAsString;
                    break;
                case MailAddressType.Cc:
                    item.CC = adressesAsString;
                    break;
                case MailAddressType.Bcc:
                    item.BCC = adressesAsString;
                    break;
            }
        }
    }

    /// <summary>
    /// Convenience overload; a null folder gives a null entry ID and therefore a null result.
    /// </summary>
    public static MAPIFolder? GetOutlookFolder(OutlookFolder outlookFolder)
    {
        return GetOutlookFolder(outlookFolder?.EntryID, outlookFolder?.StoreID);
    }

    /// <summary>
    /// Gets an Outlook folder by its EntryId and StoreId.
    /// </summary>
    /// <param name="entryId">The EntryId from OutlookFolder</param>
    /// <param name="storeId">The StoreId from OutlookFolder (optional)</param>
    /// <returns>The MAPIFolder instance or null if not found</returns>
    public static MAPIFolder? GetOutlookFolder(string? entryId, string? storeId = null)
    {
        if (entryId.IsNullOrEmpty())
            return null;

        Application? app = null;
        MAPIFolder? folder = null;

        try
        {
            app = new Application();
            folder = app.Session.GetFolderFromID(entryId, storeId);
            // The local is cleared so finally leaves the returned folder to the caller.
            var result = folder;
            folder = null;
            return result;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (folder != null)
                folder.ReleaseCom();

            if (app != null)
                app.ReleaseCom();
        }
    }

    /// <summary>
    /// Holt den Standard-Outlook-Ordner für Termine.
    /// </summary>
    /// <returns>OutlookFolder mit EntryId und StoreId oder null.</returns>
    public static async Task<OutlookFolder?> GetDefaultAppointmentFolderAsync()
    {
        // Reads the default calendar folder's EntryID, Name and StoreID into a plain
        // OutlookFolder, so no COM object leaves the task. Outlook errors are not caught here and
        // fault the returned task.
        return await Task.Run(() =>
        {
            Application? app = null;
            MAPIFolder? folder = null;
            try
            {
                app = new Application();
                folder = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
                if (folder != null)
                {
                    return new OutlookFolder
                    {
                        EntryID = folder.EntryID,
                        Name = folder.Name,
                        StoreID = folder.StoreID
                    };
                }
            }
            finally
            {
                if (folder != null)
                    folder.ReleaseCom();
                if (app != null)
                    app.ReleaseCom();
            }
            return null;
        });
    }

    /// <summary>
    /// Holt einen Termin anhand EntryId aus dem angegebenen Ordner.
    /// </summary>
    /// <param name="folder">Ziel-Ordnerinformationen</param>
    /// <returns>Ein AppointmentInfo-Objekt oder null.</returns>
    public static async Task<AppointmentInfo?> GetAppointmentByEntryIdAsync(OutlookFolder? folder)
    {
        // A null folder yields null ids, which the next overload turns into a null result without
        // starting a task.
        return await GetAppointmentByEntryIdAsync(folder?.EntryID, folder?.StoreID);
    }

    /// <summary>
    /// Retrieves an appointment from an Outlook folder by its EntryId.
    /// </summary>
    /// <param name="entryId">The EntryId of the appointment.</param>
    /// <param name="storeId">The StoreId of the folder (optional).</param>
    /// <returns>An AppointmentInfo object or null if not found.</returns>
    public static async Task<AppointmentInfo?> GetAppointmentByEntryIdAsync(string? entryId, string? storeId = null)
    {
        if (entryId.IsNullOrEmpty())
            return null;

        return await Task.Run(() =>
        {
            Application? app = null;
            AppointmentItem? item = null;
            try
            {
                app = new Application();
                var session = app.Session;
                var obj = storeId.IsNotEmptyOrWhiteSpace()
                    ? session.GetItemFromID(entryId, storeId)
                    : session.GetItemFromID(entryId);

                if (obj is AppointmentItem appointment)
                {
                    item = appointment;
                    // The info is built while the COM item is still alive; after this the item is
                    // disposed and only the info leaves the task.
                    var result = new AppointmentInfo(item);
                    item.Dispose();
                    return result;
                }
            }
            catch (Exception exc)
            {
                exc.Save();
            }
            finally
            {
                item?.Dispose();
                app?.Dispose();
            }
            return null;
        });
    }


    /// <summary>
    /// Erstellt einen neuen Outlook-Termin im definierten Ordner.
    /// </summary>
    /// <param name="folderInfo">Ordnerinfo aus Config</param>
    /// <returns>AppointmentInfo für den Termin oder null bei Fehler.</returns>
    public static async Task<AppointmentInfo?> CreateNewAppointmentAsync(OutlookFolder folderInfo)
    {
        if (folderInfo == null || folderInfo.EntryID.IsEmptyOrWhiteSpace())
            return null;

        return await Task.Run(() =>
        {
            MAPIFolder? folder = null;
            AppointmentItem? appointment = null;
            try
            {
                folder = GetOutlookFolder(folderInfo.EntryID, folderInfo.StoreID);
                if (folder == null)
                    return null;
                appointment = folder.Items.Add(OlItemType.olAppointmentItem) as AppointmentItem;
                if (appointment == null)
                    return null;
                var result = new AppointmentInfo(appointment);
                appointment.Dispose();
                return result;
            }
            catch (Exception exc)
            {
                exc.Save();
                return null;
            }
            finally
            {
                appointment?.Dispose();
            }
        });
    }

    /// <summary>
    /// Aktualisiert einen bestehenden Outlook-Termin.
    /// </summary>
    /// <param name="info">AppointmentInfo mit EntryId und neuen Werten.</param>
    /// <param name="storeId">StoreId des Ordners (optional).</param>
    /// <returns>Aktualisiertes AppointmentInfo oder null bei Fehler.</returns>
    public static async Task<AppointmentInfo?> UpdateAppointmentAsync(AppointmentInfo? info, string? storeId = null)
    {
        if (info == null || info.EntryID.IsNullOrEmpty())
            return null;

        return await Task.Run(() =>
        {
            Application? app = null;
            AppointmentItem? item = null;
            try
            {
                app = new Application();
                var session = app.Session;
                var obj = storeId.IsNotEmptyOrWhiteSpace()
                    ? session.GetItemFromID(info.EntryID, storeId)
                    : session.GetItemFromID(info.EntryID);
                if (obj is not AppointmentItem appointment)
                    return null;
                item = appointment;
                item.Subject = info.Subject;
                item.Start = info.Start;
                item.End = info.End;
                item.Location = info.Location;
                item.AllDayEvent = info.AllDayEvent;
                item.BusyStatus = (OlBusyStatus)info.BusyStatus;
                item.Save();
                return new AppointmentInfo(item);
            }
            catch (Exception exc)
            {
                exc.Save();
                return null;
            }
            finally
            {
                item?.Dispose();
                app?.Dispose();
            }
        });
    }

    /// <summary>
    /// Holt alle Outlook-Termine im angegebenen Ordner.
    /// Optional kann ein Datumsbereich gesetzt werden.
    /// </summary>
    /// <param name="folderInfo">Zielordner</param>
    /// <param name="startDate">Startdatum (optional)</param>
    /// <param name="endDate">Enddatum (optional)</param>
    /// <param name="includeRecurrences">Serientermine einbeziehen?</param>
    /// <returns>Liste von AppointmentInfo.</returns>
    public static async Task<List<AppointmentInfo>> GetAllAppointmentsAsync(OutlookFolder? folderInfo,
        DateTime? startDate = null, DateTime? endDate = null, bool includeRecurrences = false)
    {
        var result = new List<AppointmentInfo>();

        if (folderInfo == null || folderInfo.EntryID.IsEmptyOrWhiteSpace())
            return result;
        // The folder comes from GetOutlookFolder.
        MAPIFolder? folder = GetOutlookFolder(folderInfo);
        if (folder == null)
            return result;
        return await Task.Run(() =>
        {
            Items? items = null;
            Items? restricted = null;
            try
            {
                items = folder.Items;
                if (!startDate.HasValue || !endDate.HasValue)
                {
                    foreach (var obj in items)
                    {
                        if (obj is AppointmentItem item)
                        {
                            result.Add(new AppointmentInfo(item));
                            item.Dispose();
                        }
                    }

                    return result;
                }

                // Restrict keeps appointments that start at or after startDate and end at or
                // before endDate, so ones that cross either boundary are left out. Dates are
                // written with the "g" format of the current culture.
                var filter = $"[Start] >= '{startDate.Value:g}' AND [End] <= '{endDate.Value:g}'";
                // The sort and IncludeRecurrences are set before the filter is applied.
                items.Sort("[Start]", true);
                items.IncludeRecurrences = includeRecurrences;
                restricted = items.Restrict(filter);

                // Only AppointmentItem objects are converted; other item types in the folder are
                // skipped.
                foreach (var obj in restricted)
                {
                    if (obj is AppointmentItem item)
                    {
                        result.Add(new AppointmentInfo(item));
                        item.Dispose();
                    }
                }
            }
            catch (Exception exc)
            {
                exc.Save();
            }
            finally
            {
                restricted?.Dispose();
                items?.Dispose();
            }

            return result;
        });
    }

    /// <summary>
    /// Ermittelt alle für die Navigationsleiste relevanten Outlook-Ordner.
    /// </summary>
    /// <returns>
    /// <see cref="List{OutlookFolder}"/> mit EntryId und StoreId.
    /// </returns>
    public static async Task<List<OutlookFolder>> GetAllAppointmentFoldersAsync()
    {
        // Returns the cached list when it already holds folders; the same list instance is shared
        // by all callers.
        if (appointmentFolders != null && appointmentFolders.Count > 0)
            return appointmentFolders;

        // A new list is stored before the work starts; if Outlook yields nothing, the empty list
        // stays and the next call tries again.
        appointmentFolders = new List<OutlookFolder>();
        await Task.Run(() =>
        {
            NavigationModule? calendarModule = null;
            NavigationModules? navigationModules = null;
            NavigationPane? navigationPane = null;
            NavigationGroups? navigationGroups = null;
            Application? application = null;

            try
            {
                application = new Application();
                // Runs before the navigation pane is read; it briefly switches the explorer to the
                // calendar and back.
                InitCalendarNavigation(application);
                navigationPane = application.ActiveExplorer()?.NavigationPane;
                if (navigationPane == null)
                    return;

                navigationModules = navigationPane.Modules;
                calendarModule = navigationModules.GetNavigationModule(OlNavigationModuleType.olModuleCalendar);
                // NetOffice does not expose NavigationGroups for this module here, so the property
                // is read through the factory's late-bound getter.
                navigationGroups = (NavigationGroups)calendarModule.Factory
                    .ExecuteBaseReferencePropertyGet<_NavigationGroups>(calendarModule, "NavigationGroups");

                // Füge immer den Standardordner für Termine hinzu
                try
                {
                    var defaultFolder = application.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
                    if(defaultFolder != null)
                    {
                        try
                        {
                            // Doubled backslashes are removed from the path, so
                            // @"\\Postfach\Kalender" becomes @"Postfach\Kalender" and serves as
                            // the display name.
                            var fullFolderPath = defaultFolder.FullFolderPath.Replace(@"\\", "");
                            appointmentFolders.AddUnique(new OutlookFolder
                            {
                                EntryID = defaultFolder.EntryID,
                                StoreID = defaultFolder.StoreID,
                                Name = fullFolderPath
                            });
                        }
                        finally
                        {
                            defaultFolder.ReleaseCom();
                        }
                    }
                }
                catch
                {
                    // ignored
                }

                // Füge alle anderen Kalenderordner hinzu
                for (var groupIndex = 1;
                     groupIndex <= navigationGroups?.Count;
                     groupIndex++)
                {
                    // Navigation groups are a COM collection indexed from 1 to Count; a null
                    // collection makes the comparison false, so the loop does not run.
                    var navGroup = navigationGroups[groupIndex];
                    try
                    {
                        foreach (NavigationFolder navFolder in navGroup.NavigationFolders)
                        {
                            try
                            {
                                // Überspringe bereits hinzugefügte Ordner
                                if (appointmentFolders.Any(x => x.EntryID == navFolder.Folder.EntryID && x.StoreID == navFolder.Folder.StoreID))
                                    continue;
                                var folderGroup = navFolder.DisplayName;
                                // Folders with a path use the cleaned path as name; otherwise the
                                // navigation display name is kept.
                                if (navFolder.Folder.FullFolderPath.Contains(@"\"))
                                    folderGroup = navFolder.Folder.FullFolderPath.Replace(@"\\", "");
                                appointmentFolders.AddUnique(new OutlookFolder
                                {
                                    EntryID = navFolder.Folder.EntryID,
                                    StoreID = navFolder.Folder.StoreID,
                                    Name = folderGroup
                                });
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                    finally
                    {
                        navGroup.ReleaseCom();
                    }
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                navigationGroups?.ReleaseCom();
                calendarModule?.ReleaseCom();
                navigationModules?.ReleaseCom();
                navigationPane?.ReleaseCom();
                application?.Dispose();
                application?.ReleaseCom();
            }
        });
        return appointmentFolders;
    }

    /// <summary>
    /// When called from outside Outlook's own process, the active explorer briefly shows the
    /// default calendar, and its previous folder is then restored. Inside Outlook the method
    /// returns at once. Errors are only saved.
    /// </summary>
    internal static void InitCalendarNavigation(Application app)
    {
        if (System.Diagnostics.Process.GetCurrentProcess().ProcessName.Equals("outlook", StringComparison.OrdinalIgnoreCase))
            return;

        Explorer? explorer = null;
        MAPIFolder? previousFolder = null;
        try
        {
            explorer = app.ActiveExplorer();
            if (explorer == null)
                return;

            try
            {
                try
                {
                    previousFolder = explorer.CurrentFolder;
                    explorer.CurrentFolder = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
                }
                catch (Exception exc)
                {
                    exc.Save();
                }
            }
            finally
            {
                // Restoring happens in finally, so the explorer returns to the previous folder
                // even when switching to the calendar failed.
                if (previousFolder != null)
                    explorer.CurrentFolder = previousFolder;
                previousFolder.ReleaseCom();
            }
        }
        catch (Exception exc)
        {
            exc.Save();
        }
        finally
        {
            explorer.ReleaseCom();
        }
    }

    /// <summary>
    /// Opens a new mail with the contact attached as a vCard. A temporary contact is created in the
    /// default contacts folder, filled from the DTO with null strings as "", and forwarded as a
    /// vCard, and the resulting mail is displayed. The background task is not awaited. The
    /// temporary contact is deleted in finally on every path.
    /// </summary>
    public static void ForwardAsVCF(ContactDto contact)
    {
        OutlookSecurityManager.ActivateSecurityManagerWithOutlookApp();

        Task.Run(() =>
        {
            MAPIFolder? contactsFolder = null;
            ContactItem? tempContact = null;
            object? vcfMail = null;

            try
            {
                using var app = new Application();
                contactsFolder = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                tempContact = contactsFolder.Items.Add(OlItemType.olContactItem) as ContactItem;

                tempContact.FirstName = contact.FirstName ?? "";
                tempContact.LastName = contact.LastName ?? "";
                tempContact.MiddleName = contact.MiddleName ?? "";
                tempContact.Title = contact.Title ?? "";
                tempContact.Suffix = contact.Suffix ?? "";
                tempContact.FileAs = contact.FileAs ?? "";
                tempContact.CompanyName = contact.CompanyName ?? "";
                tempContact.Department = contact.Department ?? "";
                tempContact.JobTitle = contact.JobTitle ?? "";
                tempContact.OfficeLocation = contact.OfficeLocation ?? "";
                tempContact.Profession = contact.Profession ?? "";
                tempContact.Email1Address = contact.Email1Address ?? "";
                tempContact.Email2Address = contact.Email2Address ?? "";
                tempContact.Email3Address = contact.Email3Address ?? "";
                tempContact.BusinessTelephoneNumber = contact.BusinessTelephoneNumber ?? "";
                tempContact.Business2TelephoneNumber = contact.Business2TelephoneNumber ?? "";
                tempContact.BusinessFaxNumber = contact.BusinessFaxNumber ?? "";
                tempContact.CompanyMainTelephoneNumber = contact.CompanyMainTelephoneNumber ?? "";
                tempContact.HomeTelephoneNumber = contact.HomeTelephoneNumber ?? "";
                tempContact.Home2TelephoneNumber = contact.Home2TelephoneNumber ?? "";
                tempContact.HomeFaxNumber = contact.HomeFaxNumber ?? "";
                tempContact.MobileTelephoneNumber = contact.MobileTelephoneNumber ?? "";
                tempContact.OtherTelephoneNumber = contact.OtherTelephoneNumber ?? "";
                tempContact.OtherFaxNumber = contact.OtherFaxNumber ?? "";
                tempContact.PrimaryTelephoneNumber = contact.PrimaryTelephoneNumber ?? "";
                tempContact.BusinessAddressCity = contact.BusinessAddressCity ?? "";
                tempContact.BusinessAddressCountry = contact.BusinessAddressCountry ?? "";
                tempContact.BusinessAddressPostalCode = contact.BusinessAddressPostalCode ?? "";
                tempContact.BusinessAddressState = contact.BusinessAddressState ?? "";
                tempContact.BusinessAddressStreet = contact.BusinessAddressStreet ?? "";
                tempContact.HomeAddressCity = contact.HomeAddressCity ?? "";
                tempContact.HomeAddressCountry = contact.HomeAddressCountry ?? "";
                tempContact.HomeAddressPostalCode = contact.HomeAddressPostalCode ?? "";
                tempContact.HomeAddressState = contact.HomeAddressState ?? "";
                tempContact.HomeAddressStreet = contact.HomeAddressStreet ?? "";
                tempContact.OtherAddressCity = contact.OtherAddressCity ?? "";
                tempContact.OtherAddressCountry = contact.OtherAddressCountry ?? "";
                tempContact.OtherAddressPostalCode = contact.OtherAddressPostalCode ?? "";
                tempContact.OtherAddressState = contact.OtherAddressState ?? "";
                tempContact.OtherAddressStreet = contact.OtherAddressStreet ?? "";
                tempContact.WebPage = contact.WebPage ?? "";

                // Birthday is copied only when set, so Outlook keeps its own empty date otherwise.
                if (contact.Birthday != null)
                    tempContact.Birthday = contact.Birthday.Value;

                vcfMail = tempContact.ForwardAsVcard();
                if (vcfMail != null)
                    ((dynamic)vcfMail).Display();
            }
            catch (Exception ex)
            {
                ex.Save();
            }
            finally
            {
                // Deletion has its own try, so a failed delete still lets the COM wrappers below
                // be disposed.
                try { tempContact?.Delete(); } catch { }

                tempContact?.Dispose();
                contactsFolder?.Dispose();
                (vcfMail as IDisposable)?.Dispose();
            }
        });
    }

    // ReSharper restore InconsistentNaming
    /// <summary>
    ///     Prüft, ob Microsoft Outlook auf dem System installiert ist.
    /// </summary>
    /// <returns>
    ///     Gibt true zurück, wenn Outlook erkannt wird ( kann aber auch anderer Client sein, alternativ wenn COM object
    ///     Interface nicht gefunden wird) , andernfalls false.
    /// </returns>
    public static bool CheckIsCorrectOutlookInstalled()
    {
        if (_isOutlookInstalled.HasValue)
            return _isOutlookInstalled.Value;
        try
        {
            using (var subKey = Registry.ClassesRoot.OpenSubKey("Outlook.Application"))
            {
                _isOutlookInstalled = subKey != null;
            }
        }
        catch (Exception e)
        {
            _isOutlookInstalled = false;
            e.Save();
        }

        return _isOutlookInstalled.Value;
    }

    /// <summary>
    /// Reads only the first selected item and, if it is a mail with a body, returns the ids found
    /// by GetOITaskIDsFromMailBody. The selection is left unchanged; no selection or a non-mail
    /// item gives an empty list.
    /// </summary>
    public static async Task<List<string>> GetOITaskIDsFromSelectedMail()
    {
        OutlookSecurityManager.ActivateSecurityManagerWithOutlookApp();
        var oids = new List<string>();
        await Task.Run(() =>
        {
            using (var app = new Application())
            {
                var eid = app.GetEntryIdsFromExplorerSelection(true)?.FirstOrDefault();
                if (eid != null)
                {
                    var mail = app.Session.GetItemFromID(eid) as OlMailItem;
                    if (mail != null)
                    {
                        if (mail.Body != null)
                            oids.AddRange(
                                GetOITaskIDsFromMailBody(mail.Body));
                        mail.Dispose();
                    }
                }
            }
        });
        return oids;
    }

    /// <summary>
    /// Applies IsSentMail to the first selected item; anything that is not a mail, or an empty
    /// selection, reports false.
    /// </summary>
    public static async Task<bool> IsSelectedMailOutgoing()
    {
        OutlookSecurityManager.ActivateSecurityManagerWithOutlookApp();
        var isOutgoing = false;
        await Task.Run(() =>
        {
            using (var app = new Application())
            {
                var eid = app.GetEntryIdsFromExplorerSelection(true)?.FirstOrDefault();
                if (eid != null)
                {
                    var mail = app.Session.GetItemFromID(eid) as OlMailItem;
                    if (mail != null)
                    {
                        isOutgoing = mail.IsSentMail();
                        mail.Dispose();
                    }
                }
            }
        });
        return isOutgoing;
    }

    /// <summary>
    /// Finds ids written as "&lt;VorgangID:x&gt;", in its HTML-escaped form, or between ":ID:"
    /// markers with an optional leading "&lt;". Each match is added through AddUnique, and the list
    /// is reversed, so the last id in the body comes first. Example: A1 then later B2 gives [B2,
    /// A1].
    /// </summary>
    public static List<string> GetOITaskIDsFromMailBody(string mailbody)
    {
        // ReSharper disable RegexPatternProblem
        var parser =
            new Regex(
                "&lt;VorgangID:(?'OID'\\w*)&gt;|<VorgangID:(?'OID'\\w*)>|<?:ID:(?'OID'\\w*):ID:");
        // ReSharper restore RegexPatternProblem
        var oids = new List<string>();
        foreach (Match match in parser.Matches(mailbody))
            oids.AddUnique(match.Groups["OID"].Value);

        oids.Reverse();
        return oids;
    }

    /// <summary>
    /// Ensures a category exists in the session's master list. A null lookup or an indexer
    /// exception both lead to Add; a failure of that Add is ignored.
    /// </summary>
    public static void AddSyncCategoryToMasterList(this Application ol, string categoryName,
        OlCategoryColor color)
    {
        try
        {
            //if category is missing create it
            if (ol.Session.Categories[categoryName].IsNull())
                ol.Session.Categories.Add(categoryName, color);
        }
        catch
        {
            try
            {
                ol.Session.Categories.Add(categoryName, color);
            }
            catch
            {
            }
        }
    }


    #region ArrayTableHelper

    /// <summary>
    /// Convert a System.Object[,] to IEnumerable(of System.Object[])
    /// </summary>
    /// <param name="source">the object array to convert</param>
    /// <returns>an IEnumerable object </returns>
    // ReSharper disable once InconsistentNaming
    public static IEnumerable<object[]>? ToIEnumerable(this object[,] source)
    {
        if (source == null) yield break;
        var rowLow = source.GetLowerBound(0);
        var rowHigh = source.GetUpperBound(0);
        var colLow = source.GetLowerBound(1);
        var colHigh = source.GetUpperBound(1);
        var cols = colHigh - colLow + 1;
        for (var i = rowLow; i <= rowHigh; i++)
        {
            var row = new object[cols];
            for (var j = colLow; j <= colHigh; j++)
                row[j - colLow] = source[i, j];
            yield return row;
        }
    }

    /// <summary>
    /// Retrieves the rows from the Table object
    /// </summary>
    /// <param name="table">The table</param>
    /// <returns>an IEnumerable object</returns>
    public static IEnumerable<object[]>? GetRows(this Table table)
    {
        var rows = table.GetRowCount();
        return rows == 0
            ? Array.Empty<object[]>()
            : ((object[,])table.GetArray(rows)).ToIEnumerable();
    }

    #endregion

    /// <summary>
    ///     Collects the garbage ( each 100 interations ) while this functions can be used in loops, the downside is that it
    ///     takes long time to perform
    /// </summary>
    /// <param name="counter">Provide a counter to garbage collect</param>
    public static void GCCollect(int counter = 0)
    {
        if (counter % 100 == 0)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }

    // -----------------------------------------------------------------------
    // EML-File unterstützung
    // -----------------------------------------------------------------------

    /// <summary>
    /// Prüft, ob der angegebene Pfad auf eine EML-Datei verweist
    /// </summary>
    public static bool IsEmlFile(this string filePath) =>
        string.Equals(Path.GetExtension(filePath), ".eml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Universal: Betreff aus EML- oder MSG-Datei lesen
    /// </summary>
    public static string? GetSubjectFromMailFile(this string filePath) =>
        IsEmlFile(filePath)
            ? GetSubjectFromEMLFile(filePath)
            : GetSubjectFromMSGFile(filePath);

    /// <summary>
    /// Universal: MailItem aus EML- oder MSG-Datei erstellen ohne Outlook
    /// </summary>
    public static MailItem GetMailItemFromMailFile(this string filePath, bool extractAttachments = false, bool fillBody = false) =>
        MailFileReader.Read(filePath, new Elledex.Mail.MailReadOptions(extractAttachments, fillBody));

    // -----------------------------------------------------------------------
    // EML (MIME) Hilfsmethoden – mit MimeKit, kein Outlook nötig
    // -----------------------------------------------------------------------

    /// <summary>
    /// Betreff aus einer EML-Datei lesen
    /// </summary>
    public static string? GetSubjectFromEMLFile(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            // HeaderList.Load liest nur Header-Zeilen, kein Nachrichtenkörper nötig
            var headers = HeaderList.Load(stream);
            return headers[HeaderId.Subject].IfEmpty("Email")?.Trim();
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// Erstellt ein MailItem aus einer EML-Datei ohne Outlook-Nutzung
    /// </summary>
    public static MailItem GetMailItemFromEMLFile(string filePath,
        bool extractAttachments = false, bool fillBody = false)
    {
        var mail = new MailItem();
        try
        {
            // The share flags let other processes keep reading, writing or deleting the file while
            // it is parsed.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // With persist set to true, MimeKit leaves part content in the stream instead of
            // copying it. The message is therefore used and disposed inside the stream's using
            // block.
            var msg = MimeMessage.Load(stream, true);
            try
            {
                var fallbackSubject = msg.Subject.IfEmpty("Email")?.Trim();
                mail.IsEncrypted = IsEncryptedMime(msg.Body);
                if (extractAttachments && !mail.IsEncrypted)
                    msg.ExtractAttachments()
                        .ForEach(x =>
                        {
                            mail.Attachments.Add(x);
                        });
                mail.Size = (int)stream.Length;
                mail.SourceFilePath = filePath;
                mail.Subject = fallbackSubject;
                mail.DocumentSubject = fallbackSubject;
                mail.To = msg.To.Mailboxes.Select(x => x.Address).ToArray().JoinNotNullOrEmpty("; ");
                mail.CC = msg.Cc.Mailboxes.Select(x => x.Address).ToArray().JoinNotNullOrEmpty("; ");
                mail.BCC = msg.Bcc.Mailboxes.Select(x => x.Address).ToArray().JoinNotNullOrEmpty("; ");
                // The first From mailbox is preferred, and the Sender header is used only when
                // From has none.
                var fromAddr = msg.From.Mailboxes.FirstOrDefault() ?? msg.Sender;
                mail.SenderEmailAddress = fromAddr?.Address;
                mail.SenderName = fromAddr?.Name;
                // Counts parts marked as attachments and embedded messages, matching what
                // ExtractAttachments(MimeMessage) saves.
                mail.HasAttachments = msg.BodyParts.Any(x => x.IsAttachment || x is MessagePart);
                mail.IsOutgoing = false;
                mail.MessageId = msg.MessageId;
                mail.InReplyTo = msg.InReplyTo;
                mail.References = msg.References.Count > 0
                    ? string.Join(" ", msg.References)
                    : null;
                // MimeKit reports a missing Date header as DateTimeOffset.MinValue, which becomes
                // null here; otherwise the date is converted to local time.
                mail.ReceiveDate = mail.SendDate = msg.Date != DateTimeOffset.MinValue
                    ? msg.Date.LocalDateTime
                    : null;

                if (!fillBody) return mail;
                // Falls back to a plain-text rendering of the HTML body when the mail has no text
                // part.
                mail.Body = msg.TextBody ?? HtmlToText(msg.HtmlBody);
                mail.HtmlBody = msg.HtmlBody;
            }
            finally { msg.Dispose(); }
        }
        catch { }
        return mail;
    }

    /// <summary>
    /// True wenn der Message-Body verschlüsselt ist (application/pkcs7-mime, enveloped-data).
    /// Signierte Bodies (signed-data) zählen NICHT als verschlüsselt.
    /// </summary>
    internal static bool IsEncryptedMime(MimeEntity? body)
    {
        var ct = body?.ContentType;
        if (ct == null || (!ct.IsMimeType("application", "pkcs7-mime") &&
                           !ct.IsMimeType("application", "x-pkcs7-mime")))
            return false;
        var smimeType = ct.Parameters.TryGetValue("smime-type", out string v) ? v : null;
        // fehlender smime-type => als verschlüsselt behandeln
        return string.IsNullOrEmpty(smimeType) ||
               smimeType.Equals("enveloped-data", StringComparison.OrdinalIgnoreCase) ||
               smimeType.Equals("authenveloped-data", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Extrahiert Anhänge aus MimeMessage und speichert sie in einem temp-Verzeichnis
    /// </summary>
    public static IEnumerable<string> ExtractAttachments(this MimeMessage mail)
    {
        var paths = new List<string>();
        string? tempDirectory = null;
        // BodyParts walks the whole MIME tree, so attachments nested in multipart sections are
        // found too.
        foreach (var part in mail.BodyParts.Where(x =>
            x.IsAttachment || x is MessagePart))
        {
            if (tempDirectory == null) tempDirectory = NewAttachmentTempDirectory();

            // Embedded messages are written as .eml files named from their Content-Disposition
            // file name or subject. Example: subject "Re: Angebot" becomes "Re_ Angebot.eml" on
            // Windows.
            if (part is MessagePart embedded && embedded.Message != null)
            {
                // Eingebettete E-Mail als .eml speichern
                var fileName = ToSafeFileName(
                    embedded.ContentDisposition?.FileName.IfEmpty(embedded.Message.Subject), "Email");
                if (!IsEmlFile(fileName))
                    fileName += ".eml";
                var path = Path.Combine(tempDirectory, fileName).CheckFileExists();
                embedded.Message.WriteTo(path);
                paths.Add(path);
            }
            else if (part is MimePart attachment)
            {
                var path = Path.Combine(tempDirectory, ToSafeFileName(attachment.FileName, "Anhang")).CheckFileExists();
                using var stream = File.Create(path);
                // DecodeTo removes the transfer encoding, such as base64, so the file holds the
                // original bytes; a part without content leaves an empty file.
                attachment.Content?.DecodeTo(stream);
                paths.Add(path);
            }
        }
        return paths;
    }

    /// <summary>
    /// Ersetzt ungültige Dateinamenzeichen; liefert den Ersatznamen, wenn nichts übrig bleibt
    /// </summary>
    internal static string ToSafeFileName(string? name, string fallback)
    {
        // Every invalid file-name character becomes a split point that is rejoined with "_", and
        // the result is trimmed. Null becomes "" first. A result that is empty or made only of
        // dots returns the fallback, so "..." gives fallback, while "a.txt" keeps its dots.
        name = string.Join("_", (name ?? "").Split(Path.GetInvalidFileNameChars())).Trim();
        return name.Trim('.').Length != 0 ? name : fallback;
    }

    /// <summary>
    /// Konvertiert HTML in Plaintext (entfernt Tags, dekodiert Entities)
    /// </summary>
    internal static string? HtmlToText(string? html)
    {
        // The steps run in order: script and style blocks are removed with their contents, then
        // line-ending tags become CRLF, then the remaining tags are stripped, and entities are
        // decoded last. Decoding last keeps "&lt;b&gt;" as text. Example: "<p>a&amp;b</p>" gives
        // "a&b\r\n".
        if (string.IsNullOrEmpty(html)) return html;
        var text = HtmlScriptStyleRegex().Replace(html, "");
        text = HtmlLineBreakRegex().Replace(text, "\r\n");
        text = HtmlTagRegex().Replace(text, "");
        return System.Net.WebUtility.HtmlDecode(text);
    }

    /// <summary>
    /// The backreference makes the closing tag match the opening one. Singleline lets the lazy
    /// match cross line breaks, and it stops at the first closing tag.
    /// </summary>
    [GeneratedRegex("<(script|style)[^>]*>.*?</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HtmlScriptStyleRegex();

    /// <summary>
    /// Matches &lt;br&gt; in any form and the closing tags of block elements, each of which becomes
    /// one line break.
    /// </summary>
    [GeneratedRegex("<br\\s*/?>|</(p|div|tr|li|h[1-6])>", RegexOptions.IgnoreCase)]
    private static partial Regex HtmlLineBreakRegex();

    /// <summary>
    /// Matches any remaining tag up to the first "&gt;", whatever its name or attributes.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex HtmlTagRegex();
}
