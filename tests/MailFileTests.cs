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

namespace Elledex.Tests;

public class MailFileTests
{
    static readonly DateTime Sent = new(2026, 3, 4, 10, 20, 30);

    static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mailtests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A .msg written by MsgKit, with one attachment.</summary>
    internal static string MakeMsg(string folder, string name, string subject)
    {
        var attachment = Path.Combine(folder, "Anlage.txt");
        File.WriteAllText(attachment, "Anlagetext");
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
        var message = new MimeMessage { Subject = subject, Date = new DateTimeOffset(Sent), MessageId = messageId };
        message.From.Add(new MailboxAddress("Anna Absender", "anna@example.org"));
        message.To.Add(new MailboxAddress("Bert", "bert@example.org"));
        message.Cc.Add(new MailboxAddress("Carl", "carl@example.org"));
        var body = new BodyBuilder { TextBody = "Hallo Bert" };
        body.Attachments.Add("Anlage.txt", System.Text.Encoding.UTF8.GetBytes("Anlagetext"));
        message.Body = body.ToMessageBody();
        return message;
    }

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
        Assert.Equal("Anlagetext", File.ReadAllText(attachment));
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

        var preview = await MsgHelper.ExtractMsgFileToFolderAsync(msg);
        Assert.Contains("Hallo Bert", File.ReadAllText(preview));
        Assert.Equal("Anlagetext", File.ReadAllText(Path.Combine(Path.GetDirectoryName(preview), "Anlage.txt")));
    }

    [Fact]
    public async Task EncryptedEmlIsRecognisedAndDecryptedWithTheKeyAtHand()
    {
        var folder = NewFolder();
        var pfx = MakePkcs12("anna@example.org");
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

        var read = MailFileReader.Read(encrypted, new MailReadOptions(extractAttachments: true));
        Assert.True(read.IsEncrypted);
        Assert.Empty(read.Attachments);

        var service = new MailDecryptionService(NewContext);
        var decrypted = await service.DecryptToEmlAsync(encrypted);
        AssertMail(MailFileReader.Read(decrypted, new MailReadOptions(extractAttachments: true, fillBody: true)), "Geheim");

        // A mail that is not encrypted, or no key for it, is a CryptographicException.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => service.DecryptToEmlAsync(decrypted));
        var noKey = new MailDecryptionService(() => new TemporarySecureMimeContext());
        await Assert.ThrowsAnyAsync<CryptographicException>(() => noKey.DecryptToEmlAsync(encrypted));
    }

    /// <summary>A self-signed certificate with its private key, as PKCS#12 (password "pw").</summary>
    static byte[] MakePkcs12(string address)
    {
        var random = new SecureRandom();
        var keyGen = new RsaKeyPairGenerator();
        keyGen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 2048));
        var keys = keyGen.GenerateKeyPair();
        var name = new X509Name("CN=Anna, E=" + address);
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.One);
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
        generator.SetPublicKey(keys.Public);
        generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.Rfc822Name, address)));
        generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyEncipherment | KeyUsage.DigitalSignature));
        var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("anna", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
        using var stream = new MemoryStream();
        store.Save(stream, "pw".ToCharArray(), random);
        return stream.ToArray();
    }
}
