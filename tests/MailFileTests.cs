/*
 * Reads .msg and .eml files into MailItem objects, decrypts S/MIME mails, and files mails into
 * tasks, including rollback on failure, detection of mails filed before, linking and dropping a
 * file on a task. Sample mails are built with MsgKit and MimeKit using the same sender,
 * recipients, send time and one attachment, so AssertMail can check either format the same way.
 * Filing goes through the IMailFilingService from the application's services, or through a
 * MailFilingService over a given IMailFileSystem when a failure must be forced. MailAppFixture
 * supplies the application, a document root, a main window and tasks, and entry counts are always
 * read from a fresh object space.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Elledex.Mail;
using Elledex.Mapi;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;
using Task = System.Threading.Tasks.Task;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Win;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;
using TaskObject = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

public partial class MailFileTests : IClassFixture<MailAppFixture>
{
    readonly MailAppFixture f;
    public MailFileTests(MailAppFixture fixture) => f = fixture;

    /// <summary>
    /// The one send time both sample builders use; AssertMail requires SendDate to equal it
    /// exactly, so a reader that shifts it by a time zone fails.
    /// </summary>
    static readonly DateTime Sent = new(2026, 3, 4, 10, 20, 30);

    string NewFolder()
    {
        // A new folder below the root for each call, so files from different tests cannot collide.
        var dir = Path.Combine(f.Root, "in-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A .msg written by MsgKit, with one attachment.</summary>
    internal static string MakeMsg(string folder, string name, string subject)
    {
        // The attachment's source file is written into the same folder as the mail.
        var attachment = Path.Combine(folder, "Anlage.txt");
        System.IO.File.WriteAllText(attachment, "Anlagetext");
        // Disposing the email after Save releases what MsgKit holds for it.
        using var email = new MsgKit.Email(new MsgKit.Sender("anna@example.org", "Anna Absender"), subject);
        email.Recipients.AddTo("bert@example.org", "Bert");
        email.Recipients.AddCc("carl@example.org", "Carl");
        email.BodyText = "Hallo Bert";
        email.BodyHtml = "<html><body><p>Hallo Bert</p></body></html>";
        email.SentOn = Sent;
        email.Attachments.Add(attachment);
        var path = Path.Combine(folder, name);
        email.Save(path);
        return path;
    }

    /// <summary>An .eml written by MimeKit, with one attachment.</summary>
    internal static MimeMessage MakeMime(string subject, string messageId)
    {
        // The Message-ID is a parameter so that a test can write the same mail twice; the test of
        // mails filed before relies on both files sharing it.
        var message = new MimeMessage { Subject = subject, Date = new DateTimeOffset(Sent), MessageId = messageId };
        message.From.Add(new MailboxAddress("Anna Absender", "anna@example.org"));
        message.To.Add(new MailboxAddress("Bert", "bert@example.org"));
        message.Cc.Add(new MailboxAddress("Carl", "carl@example.org"));
        var body = new BodyBuilder { TextBody = "Hallo Bert" };
        body.Attachments.Add("Anlage.txt", System.Text.Encoding.UTF8.GetBytes("Anlagetext"));
        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>
    /// Checks the fields every reader must fill for both formats. The attachment comes back as the
    /// path of an extracted file, whose text is compared; DiscardOwnedTempFiles runs last, after
    /// that file was read.
    /// </summary>
    static void AssertMail(MailItem mail, string subject)
    {
        Assert.Equal(subject, mail.Subject);
        Assert.Equal("anna@example.org", mail.SenderEmailAddress);
        Assert.Equal("Anna Absender", mail.SenderName);
        Assert.Equal("bert@example.org", mail.To);
        Assert.Equal("carl@example.org", mail.CC);
        Assert.Equal(Sent, mail.SendDate);
        Assert.Contains("Hallo Bert", mail.Body);
        Assert.False(mail.IsEncrypted);
        var attachment = Assert.Single(mail.Attachments);
        Assert.Equal("Anlagetext", System.IO.File.ReadAllText(attachment));
        mail.DiscardOwnedTempFiles();
    }

    [Fact]
    public async Task ReadsMsgAndEmlByContentAndUnpacksMsgForPreview()
    {
        var folder = NewFolder();
        // Each file carries the other format's extension: the content decides.
        var msg = MakeMsg(folder, "Msg.eml", "Angebot MSG");
        var eml = Path.Combine(folder, "Eml.msg");
        MakeMime("Angebot EML", "eml-1@example.org").WriteTo(eml);
        var options = new MailReadOptions(extractAttachments: true, fillBody: true);

        AssertMail(MailFileReader.Read(msg, options), "Angebot MSG");
        AssertMail(MailFileReader.Read(eml, options), "Angebot EML");

        // Extraction writes a file containing the body and places the attachment in the same
        // directory.
        var preview = await MsgHelper.ExtractMsgFileToFolderAsync(msg);
        Assert.Contains("Hallo Bert", System.IO.File.ReadAllText(preview));
        Assert.Equal("Anlagetext", System.IO.File.ReadAllText(Path.Combine(Path.GetDirectoryName(preview), "Anlage.txt")));
    }

    [Fact]
    public async Task EncryptedEmlIsRecognisedAndDecryptedWithTheKeyAtHand()
    {
        var folder = NewFolder();
        var pfx = MakePkcs12("anna@example.org");
        // Returns a new context holding the test key on every call; the decryption service takes
        // this function and builds its own contexts from it.
        SecureMimeContext NewContext()
        {
            var context = new TemporarySecureMimeContext();
            context.Import(new MemoryStream(pfx), "pw");
            return context;
        }

        var plain = MakeMime("Geheim", "enc-1@example.org");
        using (var context = NewContext())
            plain.Body = ApplicationPkcs7Mime.Encrypt(context, new[] { new MailboxAddress("Anna", "anna@example.org") }, plain.Body);
        var encrypted = Path.Combine(folder, "Geheim.eml");
        plain.WriteTo(encrypted);

        // An encrypted mail is recognised as such, but no attachments can be extracted from the
        // encrypted content.
        var read = MailFileReader.Read(encrypted, new MailReadOptions(extractAttachments: true));
        Assert.True(read.IsEncrypted);
        Assert.Empty(read.Attachments);

        // Decryption writes a new .eml and returns its path; that file must then read like the
        // unencrypted sample.
        var service = new MailDecryptionService(NewContext);
        var decrypted = await service.DecryptToEmlAsync(encrypted);
        AssertMail(MailFileReader.Read(decrypted, new MailReadOptions(extractAttachments: true, fillBody: true)), "Geheim");

        // A mail that is not encrypted, or no key for it, is a CryptographicException.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => service.DecryptToEmlAsync(decrypted));
        // A context with no keys cannot decrypt, so this call must also throw a
        // CryptographicException.
        var noKey = new MailDecryptionService(() => new TemporarySecureMimeContext());
        await Assert.ThrowsAnyAsync<CryptographicException>(() => noKey.DecryptToEmlAsync(encrypted));
    }

    /// <summary>A self-signed certificate with its private key, as PKCS#12 (password "pw").</summary>
    static byte[] MakePkcs12(string address)
    {
        // A fresh 2048-bit RSA key pair. Issuer and subject are the same name, so the certificate
        // is self-signed.
        var random = new SecureRandom();
        var keyGen = new RsaKeyPairGenerator();
        keyGen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 2048));
        var keys = keyGen.GenerateKeyPair();
        var name = new X509Name("CN=Anna, E=" + address);
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.One);
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        // Valid from one day back to one day ahead, so the certificate is valid while the test
        // runs.
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
        generator.SetPublicKey(keys.Public);
        // The address as an RFC 822 subject alternative name, which lets the certificate be
        // matched to the recipient's mailbox; KeyEncipherment allows the key to wrap the content
        // key.
        generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.Rfc822Name, address)));
        generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyEncipherment | KeyUsage.DigitalSignature));
        var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));
        var store = new Pkcs12StoreBuilder().Build();
        // One key entry whose chain is just the certificate itself.
        store.SetKeyEntry("anna", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
        using var stream = new MemoryStream();
        // Saved with the password "pw", the same one NewContext imports with.
        store.Save(stream, "pw".ToCharArray(), random);
        return stream.ToArray();
    }


    FilePathOptionsSnapshot Snapshot(Guid taskOid)
    {
        // The task is loaded in a short-lived object space and turned into a snapshot, which is
        // what the filing request carries after the object space is gone.
        using var os = f.App.CreateObjectSpace(typeof(TaskObject));
        return new FilePathOptions { Task = os.GetObjectByKey<TaskObject>(taskOid) }.ToSnapshot();
    }

    MailItem ReadOwned(string path)
    {
        var mail = MailFileReader.Read(path, new MailReadOptions(extractAttachments: true, fillBody: true));
        // OwnsSourceFile is set to true; the filing tests then expect the source to be moved away
        // once it is filed, and put back if filing fails.
        mail.OwnsSourceFile = true;
        return mail;
    }

    Task<MailFilingResult> FileMail(Guid taskOid, MailItem mail, IMailFileSystem fileSystem = null)
    {
        // Without a file system, the registered service is used; with one, a MailFilingService
        // whose object spaces come from the fixture's application.
        IMailFilingService service = fileSystem is null
            ? f.App.ServiceProvider.GetRequiredService<IMailFilingService>()
            : new MailFilingService(() => f.App.CreateObjectSpace(typeof(TaskObject)), fileSystem);
        return service.FileAsync(new MailFilingRequest(taskOid, mail, Snapshot(taskOid)));
    }

    /// <summary>The task's entries in the store (the in-memory stand-in shares object instances between
    /// object spaces, so Task.Entries also shows uncommitted entries).</summary>
    int EntryCount(Guid taskOid)
    {
        using var os = f.App.CreateObjectSpace(typeof(TaskObject));
        // Counts entries whose Task has this Oid, in a new object space.
        return os.GetObjects<TaskEntry>().Count(x => x.Task?.Oid == taskOid);
    }

    [Fact]
    public async Task FilesMailIntoTaskUnderItsPath()
    {
        var taskOid = f.NewTask("Ablage");
        var msg = MakeMsg(NewFolder(), "Mail.msg", "Rechnung 1");
        var mail = ReadOwned(msg);

        var result = await FileMail(taskOid, mail);

        Assert.True(result.Filed, result.Error?.ToString());
        // Two entries, one for the mail and one for its attachment, and the store holds both.
        Assert.Equal(2, result.EntryOids.Count);
        Assert.Equal(2, EntryCount(taskOid));
        // The source .msg was moved, not copied.
        Assert.False(System.IO.File.Exists(msg));
        // The destination is below the document root; the check expects "/" as the separator after
        // the root.
        Assert.StartsWith(f.Root + "/", mail.DestinationFilePath);
        Assert.True(System.IO.File.Exists(mail.DestinationFilePath));
        // The attachment is saved next to the filed mail.
        Assert.Equal("Anlagetext", System.IO.File.ReadAllText(Path.Combine(Path.GetDirectoryName(mail.DestinationFilePath), "Anlage.txt")));
    }

    [Fact]
    public async Task DroppedMailFileIsFiledIntoTheTask()
    {
        var taskOid = f.NewTask("Drop");
        var eml = Path.Combine(NewFolder(), "Drop.eml");
        MakeMime("Rechnung 4", "drop-4@example.org").WriteTo(eml);
        // The data object as Windows Forms builds it for files dragged from the Explorer.
        var data = new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.FileDrop, new[] { eml });
        // Drop at (0,0) with no key state; Copy and Move are allowed and Copy is the chosen
        // effect.
        var e = new System.Windows.Forms.DragEventArgs(data, 0, 0, 0,
            System.Windows.Forms.DragDropEffects.Copy | System.Windows.Forms.DragDropEffects.Move, System.Windows.Forms.DragDropEffects.Copy);
        // A view frame with no view, passed as the drop target's frame.
        var frame = new Frame(f.App, TemplateContext.View);
        using var os = f.App.CreateObjectSpace(typeof(TaskObject));
        // DoDragDrop is found by reflection from the assembly that contains the Task type; Invoke
        // is given no instance, so the method must be static and return Task<int>.
        var doDragDrop = typeof(TaskObject).Assembly.GetType("Elledex.Extensions.DragDropExtensions").GetMethod("DoDragDrop");

        // Without a message loop here the drop's continuations run on the thread pool.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        try
        {
            // Run on a thread-pool thread, with the two nulls in the argument positions the method
            // accepts and the task loaded in this test's object space.
            await Task.Run(() => (Task<int>)doDragDrop.Invoke(null, new object[] { e, frame, null, null, os.GetObjectByKey<TaskObject>(taskOid) }));
        }
        finally
        {
            // Restored in finally so later tests get the usual automatic context again.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = true;
        }

        // The drop files the mail as exactly one entry.
        Assert.Equal(1, EntryCount(taskOid));
        // The dropped file stays where it was.
        Assert.True(System.IO.File.Exists(eml));
    }

    /// <summary>The local disk, except that the second move fails (the attachment's).</summary>
    sealed class FailingSecondMove : IMailFileSystem
    {
        /// <summary>
        /// Counts calls to MoveFile for this instance; only the second call throws, and later moves
        /// proceed as usual.
        /// </summary>
        int moves;
        public bool FileExists(string path) => System.IO.File.Exists(path);
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
        public void MoveFile(string source, string destination)
        {
            if (++moves == 2) throw new IOException("Datei gesperrt");
            System.IO.File.Move(source, destination);
        }
        public void CopyFile(string source, string destination) => System.IO.File.Copy(source, destination);
        public void DeleteFile(string path) => System.IO.File.Delete(path);
    }

    [Fact]
    public async Task FailedFilingPutsTheMailBackAndLeavesNoEntry()
    {
        var taskOid = f.NewTask("Rollback");
        var msg = MakeMsg(NewFolder(), "Mail.msg", "Rechnung 2");
        var mail = ReadOwned(msg);

        // The mail file is moved first, then the attachment's move fails, so there is exactly one
        // move to undo.
        var result = await FileMail(taskOid, mail, new FailingSecondMove());

        Assert.False(result.Filed);
        Assert.IsType<IOException>(result.Error);
        // Rollback restored that one move and left nothing unrestored.
        Assert.Single(result.Rollback.Restored);
        Assert.Empty(result.Rollback.NotRestored);
        // The mail is back at its original path and nothing remains at the destination.
        Assert.True(System.IO.File.Exists(msg));
        Assert.False(System.IO.File.Exists(mail.DestinationFilePath));
        // No entry was committed for the task.
        Assert.Equal(0, EntryCount(taskOid));
    }

    [Fact]
    public async Task MailFiledBeforeIsFoundNotFiledAgainAndCanBeLinked()
    {
        var first = f.NewTask("Erster Vorgang");
        var second = f.NewTask("Zweiter Vorgang");
        var inbox = NewFolder();
        var eml = Path.Combine(inbox, "Mail.eml");
        MakeMime("Rechnung 3", "filed-3@example.org").WriteTo(eml);
        // The first filing must succeed, or the checks for a mail filed before would be
        // meaningless.
        var filed = await FileMail(first, ReadOwned(eml));
        Assert.True(filed.Filed, filed.Error?.ToString());

        // The same mail again (same Message-ID), dropped on the same task: the entries there are returned.
        var again = Path.Combine(inbox, "Again.eml");
        MakeMime("Rechnung 3", "filed-3@example.org").WriteTo(again);
        var mail = ReadOwned(again);
        // Same Message-ID, same task: the result is AlreadyFiled, with the entry created first,
        // and nothing is filed again.
        var repeat = await FileMail(first, mail);
        Assert.True(repeat.AlreadyFiled);
        Assert.Equal(filed.EntryOids[0], Assert.Single(repeat.EntryOids));
        // The second copy is not moved, and the task still has the two entries from the first
        // filing.
        Assert.True(System.IO.File.Exists(again));
        Assert.Equal(2, EntryCount(first));

        // Dropped on another task: found as filed elsewhere, the choice "Hier verlinken" links the oldest entry.
        var found = await f.App.ServiceProvider.GetRequiredService<IFiledMailFinder>().FindAsync(new[] { mail });
        var filedIn = found[mail];
        Assert.Equal(first, Assert.Single(filedIn).TaskOid);
        // The mail was filed only in the first task, so for the second task the decision is
        // InOtherTasks.
        Assert.Equal(FiledMailDecision.InOtherTasks, FiledMailRules.Decide(filedIn, second));
        // The first link option parses to Link.
        Assert.Equal(FiledMailLinkChoice.Link, FiledMailRules.ParseLinkChoice(FiledMailRules.LinkOptions[0]));
        var entry = FiledMailRules.PickEntryToLink(filedIn);
        // Links the picked entry into the second task; the result maps the entry's Oid in Linked
        // and has no Error.
        var link = await f.App.ServiceProvider.GetRequiredService<IMailLinkService>().LinkAsync(second, new[] { entry.EntryOid });
        Assert.Null(link.Error);
        Assert.Contains(entry.EntryOid, link.Linked.Keys);
        // The second task now has one entry, the link.
        Assert.Equal(1, EntryCount(second));
    }

    [Fact]
    public async Task UnreadableMailFileIsNotFiled()
    {
        var taskOid = f.NewTask("Kaputt");
        var broken = Path.Combine(NewFolder(), "Kaputt.msg");
        System.IO.File.WriteAllText(broken, "keine Mail");

        // Plain text is recognised as neither .msg nor .eml.
        Assert.Equal(MailFileFormat.Unknown, MailFormatDetector.DetectFile(broken));
        var mail = ReadOwned(broken);
        // An unreadable file gives a MailItem with no source path, even though OwnsSourceFile is
        // set.
        Assert.Null(mail.SourceFilePath);

        var result = await FileMail(taskOid, mail);
        // Such a mail is not filed, the file stays in place, and no entry is created.
        Assert.False(result.Filed);
        Assert.True(System.IO.File.Exists(broken));
        Assert.Equal(0, EntryCount(taskOid));
    }
}

/// <summary>The program's application on an in-memory store, updated and logged on as Admin, with a document root and a main window.</summary>
public sealed class MailAppFixture : IDisposable
{
    public WinApplication App { get; }
    public string Root { get; }

    public MailAppFixture()
    {
        // The application without extra modules, plus a document root for filed mails.
        App = ElledexStart.Start("MailFilingTests");
        Root = ElledexStart.AddDocumentRoot(App, "mailfiling");
        // Set before any window is created, so every view opened from here on uses the formless
        // strategy.
        App.ShowViewStrategy = new FormlessShowViewStrategy(App);
        // The main window (without controllers): the task views' dock panel controllers look for it.
        App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[0], false, true);
    }

    public Guid NewTask(string subject)
    {
        // Committed so that the services, which open their own object spaces, find the task by its
        // Oid.
        using var os = App.CreateObjectSpace(typeof(TaskObject));
        var task = os.CreateObject<TaskObject>();
        task.Subject = subject;
        os.CommitChanges();
        return task.Oid;
    }

    public void Dispose()
    {
        // The application is disposed first, then the root with everything filed below it.
        App.Dispose();
        Directory.Delete(Root, true);
    }
}

/// <summary>The Win host's show-view strategy without forms: the windows of views opened by actions are kept (the
/// product looks them up) but not shown, so the tests answer their dialogs; messages are not shown either.</summary>
public sealed class FormlessShowViewStrategy : MdiShowViewStrategy
{
    public FormlessShowViewStrategy(XafApplication application) : base(application) { }
    /// <summary>
    /// Opened windows are only registered, never shown; a window that is not a WinWindow is passed
    /// on as null.
    /// </summary>
    protected override void ShowViewInWindow(Window window, bool isModal) => AddWindow(window as WinWindow);
    /// <summary>
    /// Left empty, so messages not handled through CustomShowMessage are dropped.
    /// </summary>
    protected override void ShowMessageCore(MessageOptions options) { }
}
