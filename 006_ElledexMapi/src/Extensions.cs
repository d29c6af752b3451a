/*
 * Helpers for the mail-file code: one forwards caught exceptions to the handler held in
 * ActionHolder.SaveException, and others build unique or temporary file and folder paths, strip
 * characters not allowed in file names, and copy an Outlook ContactItem into a ContactDto.
 * GetTempFileName and GetTempFolderFromFilePath create their directory on disk before returning a
 * path inside it, so callers can write there at once. CheckFileExists and GetTempFileName both
 * pass names through ReplaceInvalidFileNameChars or the system path API, so a name with illegal
 * characters changes before it reaches the disk.
 */
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using System.Text.RegularExpressions;
using MsgReader.Outlook;

namespace Elledex.Mapi.Internal
{
    public static class Extensions
    {
        #region Extensions related to extracting information from MSG-files

        /// <summary>
        /// Saving exception to crashlog, uses an interface to communicate with the caller to eliminate circular dependencies. 
        /// </summary>
        /// <param name="ex">The caught exception</param>
        /// <param name="txt">Additional text describing where the error occurred</param>
        /// <param name="writeDebugLineIftxtIsNotEmpty">Forces the text to log-file, even if not in debug mode. Preferred to validate if any column has changed after a developer made some alterations, i. e. moved columns or values. Otherwise such changes will generate a lot of irrelevant exceptions.</param>
        /// <param name="logAsInfo">Log this message as information only (e. g. if no columns need to be imported, if column is missing)</param>
        internal static void Save(this Exception ex, string txt = "", bool writeDebugLineIftxtIsNotEmpty = false, bool logAsInfo = false)
        {
            // If no handler has been assigned, the null-conditional call makes this a silent
            // no-op, so logging never throws here.
            ActionHolder.SaveException?.Invoke(ex, txt, writeDebugLineIftxtIsNotEmpty, logAsInfo);
        }

        /// <summary>
        /// Returns a path that does not exist yet by adding or increasing a "(n)" counter before
        /// the extension; the file itself is not created, so another writer can still take the name
        /// before the caller uses it.
        /// </summary>
        internal static string CheckFileExists(this string filePath)
        {
            if (filePath.IsNullOrEmpty()) return filePath;
            string newFileName = System.IO.Path.GetFileName(filePath);
            // Loops until a free name is found, e.g. "abc.pdf" exists → "abc(1).pdf"; if that
            // exists too, the regex finds index 1 and the next try is "abc(2).pdf".
            while (System.IO.File.Exists(filePath))
            {
                try
                {
                    //E. g. "abc(14).pdf" und "abc.pdf"
                    Match regMatch = Regex.Match(System.IO.Path.GetFileNameWithoutExtension(filePath), @"(?'baseName'.*)(\((?'index'\d+)\)){1}");

                    if (regMatch.Success)
                    {
                        int matchIndex;
                        // If the digits do not fit in an int, TryParse leaves matchIndex at 0, so
                        // "abc(99999999999).pdf" becomes "abc(1).pdf".
                        int.TryParse(regMatch.Groups["index"].Value, out matchIndex);
                        //Dateiname ab (1) erhöhen, wenn im Pfad schon (1) vorhanden ist
                        newFileName = "" + regMatch.Groups["baseName"].Value + "(" + (matchIndex + 1) + ")" + System.IO.Path.GetExtension(filePath) + "";
                        filePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), newFileName);
                    }
                    else
                    {
                        newFileName = "" + System.IO.Path.GetFileNameWithoutExtension(filePath) + "(1)" + System.IO.Path.GetExtension(filePath) + "";
                        filePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), newFileName);
                    }
                }
                catch (Exception ex)
                {
                    newFileName = "" + System.IO.Path.GetFileNameWithoutExtension(filePath) + "(1)" + System.IO.Path.GetExtension(filePath) + "";
                    filePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), newFileName);
                    // After logging, the loop goes on with the "(1)" name built above, so a
                    // failure here does not stop the search.
                    Save(ex);
                }
            }
            return filePath;
        }

        internal static string GetTempMsgFileName(this string fileName)
        {
            return GetTempFileName(fileName, "msg");
        }
        internal static string GetTempFileName(this string fileName, string extension)
        {
            // Each call gets a fresh folder with a random name under the system temp path, with
            // the dot removed, so two mails with the same name never collide.
            var tempFolderName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName().Replace(".", ""));
            Directory.CreateDirectory(tempFolderName);
            // An empty name falls back to "Email" via IfEmpty before the invalid characters are
            // replaced.
            var tempFileName = Path.Combine(tempFolderName, ReplaceInvalidFileNameChars(fileName.IfEmpty("Email")));


            // Trims the whole path, folder included, to 246 characters before the extension is
            // set.
            tempFileName = tempFileName.TrimToMaxLength(246);
            // ChangeExtension replaces any existing extension, e.g. "...\Report.v2" with "msg"
            // gives "...\Report.msg".
            return Path.ChangeExtension(tempFileName, extension);
        }

        internal static string ReplaceInvalidFileNameChars(this string fileName)
        {
            if (fileName.IsEmpty()) return fileName;
            // Each invalid character becomes "-", e.g. "a:b?c" → "a-b-c"; neighbouring invalid
            // characters leave an empty piece, so "a::b" → "a--b".
            return string.Join("-", fileName.Split(Path.GetInvalidFileNameChars()));
        }

        public static FileInfo CreateFileInfo(this string fileName)
        {
            return new FileInfo(fileName);
        }

        #endregion


        #region Get ContactDTO and more from contactitem

        /// <summary>
        /// Get contact from NetOffice.OutlookApi.ContactItem
        /// </summary>
        public static ContactDto GetContactDTO(this ContactItem item)
        {
            if (item == null) return null;
            // A Birthday of DateTime.MinValue is stored as null; the other values are copied from
            // the item as they are.
            return new ContactDto()
            {
                Birthday = item.Birthday != DateTime.MinValue ? item.Birthday : null,
                Business2TelephoneNumber = item.Business2TelephoneNumber,
                BusinessAddressCity = item.BusinessAddressCity,
                BusinessAddressCountry = item.BusinessAddressCountry,
                BusinessAddressPostalCode = item.BusinessAddressPostalCode,
                BusinessAddressState = item.BusinessAddressState,
                BusinessAddressStreet = item.BusinessAddressStreet,
                BusinessFaxNumber = item.BusinessFaxNumber,
                BusinessTelephoneNumber = item.BusinessTelephoneNumber,
                Categories = item.Categories,
                CompanyMainTelephoneNumber = item.CompanyMainTelephoneNumber,
                CompanyName = item.CompanyName,
                CustomerID = item.CustomerID,
                Department = item.Department,
                Email1Address = item.Email1Address,
                Email2Address = item.Email2Address,
                Email3Address = item.Email3Address,
                FileAs = item.FileAs,
                FirstName = item.FirstName,
                Home2TelephoneNumber = item.Home2TelephoneNumber,
                HomeAddressCity = item.HomeAddressCity,
                HomeAddressCountry = item.HomeAddressCountry,
                HomeAddressPostalCode = item.HomeAddressPostalCode,
                HomeAddressState = item.HomeAddressState,
                HomeAddressStreet = item.HomeAddressStreet,
                HomeFaxNumber = item.HomeFaxNumber,
                HomeTelephoneNumber = item.HomeTelephoneNumber,
                HtmlBody = item.Body,
                JobTitle = item.JobTitle,
                LastModificationTime = item.LastModificationTime,
                LastName = item.LastName,
                MiddleName = item.MiddleName,
                MobileTelephoneNumber = item.MobileTelephoneNumber,
                OfficeLocation = item.OfficeLocation,
                OtherAddressCity = item.OtherAddressCity,
                OtherAddressCountry = item.OtherAddressCountry,
                OtherAddressPostalCode = item.OtherAddressPostalCode,
                OtherAddressState = item.OtherAddressState,
                OtherAddressStreet = item.OtherAddressStreet,
                OtherFaxNumber = item.OtherFaxNumber,
                OtherTelephoneNumber = item.OtherTelephoneNumber,
                PrimaryTelephoneNumber = item.PrimaryTelephoneNumber,
                Profession = item.Profession,
                Suffix = item.Suffix,
                Title = item.Title,
                WebPage = item.WebPage,
            };
        }

        public static DirectoryInfo GetTempFolderFromFilePath(this FileInfo fi)
        {
            // The key joins the full path, the size and the last write time, so the same unchanged
            // file maps to the same folder, while a changed file gets a new one.
            string uniqueFolderName = fi.FullName + fi.Length.ToString() + fi.LastWriteTime.ToString();
            DirectoryInfo fiStamm = new DirectoryInfo(Path.Combine(Path.GetTempPath(), ReplaceInvalidFileNameChars(uniqueFolderName.GetSHA1Hash())));
            // DirectoryInfo.Create does nothing if the folder already exists, so a second call
            // returns the existing folder and its earlier contents.
            fiStamm.Create();
            return fiStamm;
        }

        #endregion
    }
}
