/*
 * Builds semicolon-delimited record lines and posts them to a remote data-exchange endpoint. Each
 * builder returns one newline-terminated line, so callers can join several records into one batch.
 * UploadDataAsync then puts a login line in front of the batch and sends it as one request.
 * EscapeCsv is shared by the builders for free-text fields, and the HttpClient lives as long as
 * the instance.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;

namespace Elledex.Module.Services
{
    public class CollmexService
    {
        /// <summary>
        /// Created once per instance and reused for every upload; it is released only when Dispose
        /// is called.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _customerId;
        private readonly string _username;
        private readonly string _password;

        public CollmexService(string customerId, string username, string password)
        {
            // Null credentials are rejected at construction, but empty strings are accepted.
            _customerId = customerId ?? throw new ArgumentNullException(nameof(customerId));
            _username = username ?? throw new ArgumentNullException(nameof(username));
            _password = password ?? throw new ArgumentNullException(nameof(password));
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// The body is the login line followed by csvData as given, so csvData must already end
        /// each record with a newline. A non-success status makes EnsureSuccessStatusCode throw
        /// instead of returning; otherwise the raw response text is returned to the caller to
        /// interpret.
        /// </summary>
        public async Task<string> UploadDataAsync(string csvData)
        {
            // Collmex API endpoint
            string url = $"https://www.collmex.de/c.cmx?{_customerId},0,data_exchange";
            
            // Message format: LOGIN;username;password
            string message = $"LOGIN;{_username};{_password}\n{csvData}";
            
            var content = new StringContent(message, Encoding.UTF8, "text/csv");
            
            var response = await _httpClient.PostAsync(url, content);
            response.EnsureSuccessStatusCode();
            
            return await response.Content.ReadAsStringAsync();
        }

        // Beispiel: Kundendaten abrufen
        public string CreateCustomerGetRequest(string customerId)
        {
            // customerId is inserted without EscapeCsv, so it must not contain a semicolon or
            // newline.
            return $"CUSTOMER_GET;{customerId};1\n";
        }

        // Beispiel: Kunden anlegen/aktualisieren
        public string CreateCustomerData(string customerId, string company, 
            string firstName = "", string lastName = "", string street = "", 
            string zipCode = "", string city = "", string phone = "", string email = "")
        {
            // The country field is always DE. Optional parameters left at their default produce
            // empty fields, which keeps every column in its position.
            return $"CMXKND;1;{customerId};{EscapeCsv(company)};{EscapeCsv(firstName)};{EscapeCsv(lastName)};{EscapeCsv(street)};{EscapeCsv(zipCode)};{EscapeCsv(city)};DE;{EscapeCsv(phone)};{EscapeCsv(email)}\n";
        }

        // Beispiel: Rechnung anlegen
        public string CreateInvoiceData(string invoiceId, string customerId, 
            DateTime invoiceDate, decimal amount, string text)
        {
            string dateStr = invoiceDate.ToString("yyyyMMdd");
            // F2 uses the current culture, so an amount of 12.5 becomes 12.50 or 12,50 depending
            // on the thread's number format.
            return $"CMXINV;{invoiceId};1;{customerId};{dateStr};{amount:F2};{EscapeCsv(text)}\n";
        }

        /// <summary>
        /// Null and empty values both become an empty field. A value containing a semicolon, quote
        /// or line feed is wrapped in quotes with inner quotes doubled, so a"b;c becomes "a""b;c".
        /// </summary>
        private string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            
            if (value.Contains(";") || value.Contains("\"") || value.Contains("\n"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
