/*
 * Turns uploaded spreadsheets into plain values. ParseExcelFileWithHash finds columns by their
 * header text in row 1 of the first sheet and routes each data row to one of two lists by regex
 * matches on its description. CalculateFileHash gives a SHA-256 hex fingerprint of a stream.
 * ParseExcelFileWithAllFlats builds one record per integer id from the "Najemcy" sheet and then
 * fills further fields from other named sheets by matching that id. Cell values are always read as
 * displayed text.
 */
using BLL.DTO.ExportFiles;
using OfficeOpenXml;
using System.Security.Cryptography;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Web.Utils
{
    public static class ExportDocsUtil
    {
        /// <summary>
        /// Returns two lists of tuples in the order (apartment number, description, amount, "Okres"
        /// text, document number, date). The first list holds rows whose description matches the
        /// buffer words, the second rows that match the deposit-like pattern. The method throws if
        /// any of the five checked headers is missing.
        /// </summary>
        public static (List<(string, string, decimal, string, string, DateTime)>, List<(string, string, decimal, string, string, DateTime)>) ParseExcelFileWithHash(Stream fileStream)
        {
            var parsedData = new List<(string, string, decimal, string, string, DateTime)>();
            var kaucjData = new List<(string, string, decimal, string, string, DateTime)>();

            using (var package = new ExcelPackage(fileStream))
            {
                // LicenseContext is a static property, so this setting applies to every
                // ExcelPackage in the process.
                ExcelPackage.LicenseContext = LicenseContext.Commercial;
                var worksheet = package.Workbook.Worksheets[0]; // Перша таблиця
                // Знайти індекси стовпців
                var apartmentColumnIndex = FindColumnIndex(worksheet, "nazwa");
                var apartmentPaymentNumberIndex = FindColumnIndex(worksheet, "Okres");
                var apartmentDocNumberIndex = FindColumnIndex(worksheet, "Nr ewid.");

                var apartmentPaymentTimeIndex = FindColumnIndex(worksheet, "Data dok.");
                var apartmentsumIndex = FindColumnIndex(worksheet, "kwota MA");
                var opisZapisuIndex = FindColumnIndex(worksheet, "opis zapisu");

                // FindColumnIndex returns -1 for a header that is absent, which is what this check
                // tests.
                if (apartmentColumnIndex == -1 || apartmentsumIndex == -1 || opisZapisuIndex == -1 || apartmentPaymentNumberIndex == -1 || apartmentDocNumberIndex == -1)
                {
                    throw new Exception("Required columns not found.");
                }

                // Data starts at row 2 because row 1 holds the headers matched above, and End.Row
                // is the last used row.
                for (int row = 2; row <= worksheet.Dimension.End.Row; row++)
                {
                    var currentOpisZapisu = worksheet.Cells[row, opisZapisuIndex].Text;
                    if (string.IsNullOrWhiteSpace(currentOpisZapisu))
                    {
                        continue;
                    }

                    // The buffer test runs first, so a description matching both patterns lands
                    // only in the first list.
                    if (ContainsKeyword(currentOpisZapisu)) // BUFOR
                    {
                        var apartmentDataFull = worksheet.Cells[row, apartmentColumnIndex].Text;
                        var apartmentNumber = ExtractRealApartmentNumber(apartmentDataFull);
                        var apartmentPaymentNumber = worksheet.Cells[row, apartmentPaymentNumberIndex].Text;
                        var apartmentDocNum = worksheet.Cells[row, apartmentDocNumberIndex].Text;
                        var apartmentPaymentTimeStr = worksheet.Cells[row, apartmentPaymentTimeIndex].Text;
                        var apartmentPaymentTime = ExtractPaymentTime(apartmentPaymentTimeStr);
                        var apartmentSumStr = worksheet.Cells[row, apartmentsumIndex].Text;

                        // The amount is parsed with the current culture, and a row whose amount
                        // text does not parse is dropped silently.
                        if (decimal.TryParse(apartmentSumStr, out decimal apartmentSum))
                        {
                            parsedData.Add((apartmentNumber, currentOpisZapisu, apartmentSum, apartmentPaymentNumber, apartmentDocNum, apartmentPaymentTime));
                        }
                    }
                    else if (ContainsKaucj(currentOpisZapisu))
                    {
                        var apartmentDataFull = worksheet.Cells[row, apartmentColumnIndex].Text;
                        var apartmentNumber = ExtractRealApartmentNumber(apartmentDataFull);
                        var apartmentPaymentNumber = worksheet.Cells[row, apartmentPaymentNumberIndex].Text;
                        var apartmentDocNum = worksheet.Cells[row, apartmentDocNumberIndex].Text;
                        var apartmentPaymentTimeStr = worksheet.Cells[row, apartmentPaymentTimeIndex].Text;
                        var apartmentPaymentTime = ExtractPaymentTime(apartmentPaymentTimeStr);
                        var apartmentSumStr = worksheet.Cells[row, apartmentsumIndex].Text;

                        if (decimal.TryParse(apartmentSumStr, out decimal apartmentSum))
                        {
                            kaucjData.Add((apartmentNumber, currentOpisZapisu, apartmentSum, apartmentPaymentNumber, apartmentDocNum, apartmentPaymentTime));
                        }
                    }
                }
            }

            return (parsedData, kaucjData);
        }

        /// <summary>
        /// Matches whole words only and ignores case. For example, "Bufor marzec" matches, but
        /// "buforowanie" does not, because \b needs the word to end right after a listed form.
        /// </summary>
        private static bool ContainsKeyword(string opisZapisValue)
        {
            var patterns = new[] { @"\b(bufor|buforowy|buforowego|buffor|Bufor-naprawa)\b" };
            foreach (var pattern in patterns)
            {
                if (Regex.IsMatch(opisZapisValue, pattern, RegexOptions.IgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }



        private static bool ContainsKaucj(string opisZapisValue)
        {
            // Accepts an optional k or b before "aucj" plus any letters a to z up to a word
            // boundary. For example, "Kaucja" and "kaucji" both match.
            return Regex.IsMatch(opisZapisValue, @"\b[kb]?(aucj[a-z]*)\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Keeps the second underscore-separated segment. For example, "A_12_B" gives "12", while
        /// text without an underscore is returned whole.
        /// </summary>
        private static string ExtractRealApartmentNumber(string fullApartmentNumber)
        {
            var owner = fullApartmentNumber.Split('_');
            return owner.Length > 1 ? owner[1] : fullApartmentNumber;
        }





        /// <summary>
        /// Returns 1 January 2000 UTC for empty or unparseable text. Formats are tried in order, so
        /// "03/04/2024" parses as 3 April through dd/MM/yyyy. The text "3/4/2024" fails that format
        /// and parses as 4 March through M/d/yyyy.
        /// </summary>
        private static DateTime ExtractPaymentTime(string paymentTimeStr)
        {
            // Значення за замовчуванням
            DateTime defaultDate = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            if (string.IsNullOrWhiteSpace(paymentTimeStr))
                return defaultDate; // Повертаємо значення за замовчуванням, якщо рядок пустий

            // Формати для парсингу
            string[] formats = { "dd/MM/yyyy", "M/d/yyyy", "MM/d/yyyy", "d/M/yyyy" };

            if (DateTime.TryParseExact(
                paymentTimeStr,
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var paymentTime))
            {
                return DateTime.SpecifyKind(paymentTime, DateTimeKind.Utc); // Повертаємо коректну дату у UTC
            }

            return defaultDate; // Повертаємо значення за замовчуванням, якщо парсинг не вдався
        }



        /// <summary>
        /// Scans header row 1 left to right and returns the 1-based index of the first
        /// case-insensitive ordinal match, or -1 if none matches.
        /// </summary>
        private static int FindColumnIndex(ExcelWorksheet worksheet, string headerName)
        {
            for (int col = 1; col <= worksheet.Dimension.End.Column; col++)
            {
                if (worksheet.Cells[1, col].Text.Equals(headerName, StringComparison.OrdinalIgnoreCase))
                {
                    return col;
                }
            }
            return -1;
        }

        /// <summary>
        /// Rewinds the stream to position 0 so that earlier reads don't skew the hash, and leaves
        /// it at the end, so a later parse of the same stream needs its position reset. The result
        /// is 64 lowercase hex characters.
        /// </summary>
        public static string CalculateFileHash(Stream fileStream)
        {
            using (var sha256 = SHA256.Create())
            {
                fileStream.Position = 0;
                var hashBytes = sha256.ComputeHash(fileStream);
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Builds flat records from "Najemcy" and then enriches them from "Opis", "Właściciele",
        /// "Administracja" and "GAS/Electricity", reading each from fixed column positions. A
        /// missing sheet is skipped, and if "Najemcy" is missing the list stays empty, so nothing
        /// is enriched.
        /// </summary>
        public static List<SyncFlatDTO> ParseExcelFileWithAllFlats(Stream fileStream)
        {
            using (var package = new ExcelPackage(fileStream))
            {
                ExcelPackage.LicenseContext = LicenseContext.Commercial;

                var flatList = new List<SyncFlatDTO>();

                // Only rows whose column 1 parses as an integer become records. That id is the key
                // used by every later sheet.
                var worksheet = package.Workbook.Worksheets["Najemcy"];
                if (worksheet != null)
                {
                    try
                    {
                        var rowCount = worksheet.Dimension.Rows;
                        for (int row = 2; row <= rowCount; row++) // Предполагается, что первая строка - заголовки
                        {
                            if (!int.TryParse(worksheet.Cells[row, 1].Text, out var internalId))
                            {
                                continue;
                            }
                            var flatObj = new SyncFlatDTO()
                            {
                                InternalId = internalId, // Идентификатор
                                Title = worksheet.Cells[row, 2].Text, // Name
                                TenantName = worksheet.Cells[row, 3].Text, // First Name + Name
                                TenantPhone = worksheet.Cells[row, 15].Text, // Phone
                                TenantEmail = worksheet.Cells[row, 16].Text, // Email
                                ContractStatus = worksheet.Cells[row, 17].Text, // Status
                                ContractEnd = worksheet.Cells[row, 14].Text, // End date

                                UtilsValue = worksheet.Cells[row, 5].Text, // Восстанавливаемые расходы (Czynsz eksploatacyjny)
                                AdministrationsValue = worksheet.Cells[row, 4].Text, // Администрирование (Czynsz administracyjny)
                                GasValue = worksheet.Cells[row, 7].Text, // Оплата за газ (Gaz)
                                GarageValue = worksheet.Cells[row, 8].Text, // Плата за гараж (Parking gara)
                                RentValue = worksheet.Cells[row, 9].Text, // Аренда (Czynsz Najemny)
                                TALNEVEXValue = worksheet.Cells[row, 10].Text,
                                Deposit = worksheet.Cells[row, 13].Text,
                            };

                            flatList.Add(flatObj);
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception here ends this sheet's loop, keeps the records added so far
                        // and lets the remaining sheets still run.
                        Console.WriteLine(e.Message);
                    }
                }

                // Each enrichment row finds its flat by a linear search on the id, and rows with
                // ids absent from "Najemcy" are ignored. If several flats share an id, only the
                // first is updated, and a later row with the same id overwrites an earlier one.
                worksheet = package.Workbook.Worksheets["Opis"];
                if (worksheet != null)
                {
                    var rowCount = worksheet.Dimension.Rows;
                    for (int row = 2; row <= rowCount; row++)
                    {
                        var rawValue = worksheet.Cells[row, 1].Text;

                        if (!int.TryParse(rawValue, out var internalId))
                        {
                            continue;
                        }
                        var correspondingFlat = flatList.FirstOrDefault(x => x.InternalId == internalId);
                        if (correspondingFlat == null)
                        {
                            continue;
                        }
                        correspondingFlat.HasBalcony = worksheet.Cells[row, 5].Text;
                        correspondingFlat.PetAllowed = worksheet.Cells[row, 10].Text;
                        correspondingFlat.CountParkingSpots = worksheet.Cells[row, 11].Text;
                        correspondingFlat.AccountNumber = worksheet.Cells[row, 13].Text; // counting number

                        correspondingFlat.CountRooms = worksheet.Cells[row, 3].Text; // Liczba pokoi (Number of rooms)
                        correspondingFlat.Floor = worksheet.Cells[row, 4].Text; // Pietro
                        correspondingFlat.Size = worksheet.Cells[row, 8].Text; // Metraz (Area)
                        correspondingFlat.Price = worksheet.Cells[row, 14].Text; // Cena (Price)
                        correspondingFlat.YearBuilt = worksheet.Cells[row, 16].Text;
                    }
                }

                worksheet = package.Workbook.Worksheets["Właściciele"];
                if (worksheet != null)
                {
                    var rowCount = worksheet.Dimension.Rows;
                    for (int row = 2; row <= rowCount; row++)
                    {
                        var rawValue = worksheet.Cells[row, 1].Text;

                        if (!int.TryParse(rawValue, out var internalId))
                        {
                            continue;
                        }
                        var correspondingFlat = flatList.FirstOrDefault(x => x.InternalId == internalId);
                        if (correspondingFlat == null)
                        {
                            continue;
                        }
                        correspondingFlat.LandlordName = worksheet.Cells[row, 3].Text;
                        correspondingFlat.LandlordPhone = worksheet.Cells[row, 4].Text;
                        correspondingFlat.LandlordEmail = worksheet.Cells[row, 5].Text;
                        correspondingFlat.LandlordImiona = worksheet.Cells[row, 7].Text;
                    }
                }

                worksheet = package.Workbook.Worksheets["Administracja"];
                if (worksheet != null)
                {
                    var rowCount = worksheet.Dimension.Rows;
                    for (int row = 2; row <= rowCount; row++)
                    {
                        var rawValue = worksheet.Cells[row, 1].Text;
                        if (!int.TryParse(rawValue, out var internalId))
                        {
                            continue;
                        }
                        var correspondingFlat = flatList.FirstOrDefault(x => x.InternalId == internalId);
                        if (correspondingFlat == null)
                        {
                            continue;
                        }

                        correspondingFlat.AdministrationsAccountNumber = worksheet.Cells[row, 10].Text; // numer konta do wplat za adm.

                        // The comment is built only when the link cell in column 3 is non-empty;
                        // otherwise the flat keeps its prior value. The same rule applies to
                        // column 7 for the garage comment.
                        if ((worksheet.Cells[row, 3].Text != null && (worksheet.Cells[row, 3].Text.Length > 0)))
                            correspondingFlat.AdministrationsComment = $"link: {worksheet.Cells[row, 3].Text}, login: {worksheet.Cells[row, 4].Text}, password: {worksheet.Cells[row, 5].Text}";

                        if ((worksheet.Cells[row, 7].Text != null && (worksheet.Cells[row, 7].Text.Length > 0)))
                            correspondingFlat.GarageComment = $"link: {worksheet.Cells[row, 7].Text}, login: {worksheet.Cells[row, 8].Text}, password: {worksheet.Cells[row, 9].Text}";
                    }
                }

                worksheet = package.Workbook.Worksheets["GAS/Electricity"];
                if (worksheet != null)
                {
                    var rowCount = worksheet.Dimension.Rows;
                    for (int row = 2; row <= rowCount; row++)
                    {
                        var rawValue = worksheet.Cells[row, 1].Text;

                        if (!int.TryParse(rawValue, out var internalId))
                        {
                            continue;
                        }
                        var correspondingFlat = flatList.FirstOrDefault(x => x.InternalId == internalId);

                        if (correspondingFlat != null)
                        {
                            // Electricity and gas details go into one string in GasComment, and
                            // only when the electricity link in column 3 is non-empty.
                            if ((worksheet.Cells[row, 3].Text != null && (worksheet.Cells[row, 3].Text.Length > 0)))
                                correspondingFlat.GasComment = $"Electricity. link: {worksheet.Cells[row, 3].Text}, login: {worksheet.Cells[row, 4].Text}, password: {worksheet.Cells[row, 5].Text}. " +
                                    $"GAZ. link: {worksheet.Cells[row, 6].Text}, login: {worksheet.Cells[row, 7].Text}, password: {worksheet.Cells[row, 8].Text}";
                        }
                    }
                }
                // The method returns every record parsed from "Najemcy", each holding raw cell
                // text with no numeric or date conversion.
                return flatList;
            }
        }
    }
}
