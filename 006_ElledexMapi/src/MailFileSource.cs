using System.Threading.Tasks;
using Elledex.Mail;
using MsgReader.Outlook;

namespace Elledex.Mapi
{
    /// <summary>Mail-источник из EML/MSG-файла с диска; только чтение, MAPI не требуется.</summary>
    public sealed class MailFileSource : IMailSource
    {
        public MailFileSource(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        /// <summary>
        /// Always yields a list with exactly one mail. Errors from Read surface through the
        /// returned task. The token is checked before scheduling and only stops the work from
        /// starting.
        /// </summary>
        public Task<IReadOnlyList<MailItem>> GetMailsAsync(MailReadOptions options, CancellationToken cancellationToken = default)
        {
            // Синхронное чтение файла выносится в пул потоков; Task.Run уже возвращает ошибки через Task.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.Run<IReadOnlyList<MailItem>>(() => new SingleItemList<MailItem>(MailFileReader.Read(this.FilePath, options)), cancellationToken);
        }
    }
}
