/*
 * Tests ExportDocsUtil's workbook parsing and file hashing against workbooks built in memory with
 * ClosedXML. AccountingExport writes a header row plus five accounting rows, one for each case the
 * parser must keep or drop, and each test parses the saved bytes. In the all-flats test every
 * cell's text names its sheet, flat and column, so each asserted field shows the cell it came
 * from. RenameSheet edits the saved workbook.xml afterwards to put a '/' into a sheet name.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using ClosedXML.Excel;
using Web.Utils;
using Xunit;

namespace Web.Tests
{
    public class ExportDocsUtilTests
    {
        private static MemoryStream Save(XLWorkbook workbook)
        {
            // Rewound to 0 after saving so the reader starts at the file's first byte.
            var stream = new MemoryStream();
            workbook.SaveAs(stream);
            stream.Position = 0;
            return stream;
        }

        // ClosedXML writes no '/' in a sheet name, so the saved file is given it afterwards
        private static MemoryStream RenameSheet(MemoryStream stream, string from, string to)
        {
            // Update mode with leaveOpen true rewrites the archive inside the same stream and
            // keeps that stream usable after the archive is disposed; the archive is written out
            // at that dispose, which is why Position is reset only after the block.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, true))
            {
                var entry = zip.GetEntry("xl/workbook.xml");
                string xml;
                using (var reader = new StreamReader(entry.Open()))
                {
                    xml = reader.ReadToEnd();
                }
                // The entry is deleted and created anew rather than overwritten, so no old bytes
                // remain past the new XML.
                entry.Delete();
                using var writer = new StreamWriter(zip.CreateEntry("xl/workbook.xml").Open());
                // Only an exact name="from" attribute changes; here GAS-Electricity becomes
                // GAS/Electricity.
                writer.Write(xml.Replace($"name=\"{from}\"", $"name=\"{to}\""));
            }
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// The header count sets how many columns of each row are written:
        /// AccountingExport("nazwa") writes only the first cell, and more than six headers would
        /// run past a row's six values.
        /// </summary>
        private static MemoryStream AccountingExport(params string[] headers)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Export");
            for (int col = 0; col < headers.Length; col++)
            {
                sheet.Cell(1, col + 1).Value = headers[col];
            }
            // Only rows 1 and 3 should come back: row 1 as bufor by its description and row 3 as a
            // deposit. Row 2 is plain rent, row 4 has an empty description and row 5 a non-numeric
            // sum.
            object[][] rows =
            {
                new object[] { "Kowalski_12", "03/2026", "PK 1", new DateTime(2026, 3, 5), 1500.5, "Wpłata bufor marzec" },
                new object[] { "Nowak_7", "04/2026", "PK 2", new DateTime(2026, 4, 7), 900, "Czynsz kwiecień" },
                new object[] { "Nowak_7", "04/2026", "PK 3", new DateTime(2026, 4, 7), 3000, "Kaucja za lokal" },
                new object[] { "Lis_3", "04/2026", "PK 4", new DateTime(2026, 4, 8), 100, "" },
                new object[] { "Lis_3", "04/2026", "PK 5", new DateTime(2026, 4, 8), "brak", "Kaucja" },
            };
            for (int row = 0; row < rows.Length; row++)
            {
                for (int col = 0; col < headers.Length; col++)
                {
                    sheet.Cell(row + 2, col + 1).Value = XLCellValue.FromObject(rows[row][col]);
                }
                // Column 4 is the document date, so the parser meets it as text in day/month/year
                // form rather than as a raw number.
                sheet.Cell(row + 2, 4).Style.NumberFormat.Format = "dd/mm/yyyy";
            }
            return Save(workbook);
        }

        [Fact]
        public void ParseExcelFileWithHash_SplitsBuforFromDeposits_AndSkipsOtherRowsBlanksAndBadSums()
        {
            var (bufor, deposits) = ExportDocsUtil.ParseExcelFileWithHash(
                AccountingExport("nazwa", "Okres", "Nr ewid.", "Data dok.", "kwota MA", "opis zapisu"));

            var buforRow = Assert.Single(bufor);
            // The name Kowalski_12 yields the flat id "12", and the sum 1500.5 becomes the decimal
            // 1500.5m.
            Assert.Equal(("12", "Wpłata bufor marzec", 1500.5m, "03/2026", "PK 1"), (buforRow.Item1, buforRow.Item2, buforRow.Item3, buforRow.Item4, buforRow.Item5));
            Assert.Equal(new DateTime(2026, 3, 5, 0, 0, 0, DateTimeKind.Utc), buforRow.Item6);
            var depositRow = Assert.Single(deposits);
            Assert.Equal(("7", "Kaucja za lokal", 3000m, "04/2026", "PK 3"), (depositRow.Item1, depositRow.Item2, depositRow.Item3, depositRow.Item4, depositRow.Item5));
            // This date has Unspecified kind and the one above is UTC; DateTime equality ignores
            // Kind, so both asserts check only the moment.
            Assert.Equal(new DateTime(2026, 4, 7), depositRow.Item6);
        }

        [Fact]
        public void ParseExcelFileWithHash_WithoutRequiredColumn_Throws()
        {
            // Assert.Throws needs exactly Exception, not a subclass; renaming "kwota MA" to
            // "kwota" is enough to lose a required column.
            var error = Assert.Throws<Exception>(() => ExportDocsUtil.ParseExcelFileWithHash(
                AccountingExport("nazwa", "Okres", "Nr ewid.", "Data dok.", "kwota", "opis zapisu")));
            Assert.Equal("Required columns not found.", error.Message);
        }

        [Fact]
        public void ParseExcelFileWithAllFlats_JoinsEverySheetById()
        {
            using var workbook = new XLWorkbook();
            // every cell holds its sheet's letter, the flat id and its column, so each field shows where it was read
            void Sheet(string name, string letter, int columns, params int[] ids)
            {
                var sheet = workbook.AddWorksheet(name);
                sheet.Cell(1, 1).Value = "Id";
                for (int row = 0; row < ids.Length; row++)
                {
                    sheet.Cell(row + 2, 1).Value = ids[row];
                    for (int col = 2; col <= columns; col++)
                    {
                        sheet.Cell(row + 2, col).Value = $"{letter}{ids[row]}.{col}";
                    }
                }
            }
            // The ids come in different orders and with gaps: Opis has 2 before 1, Właściciele has
            // 9 and no 2, Administracja has only 1 and the gas sheet only 2.
            Sheet("Najemcy", "N", 17, 1, 2);
            Sheet("Opis", "O", 16, 2, 1);
            Sheet("Właściciele", "W", 7, 9, 1);
            Sheet("Administracja", "A", 10, 1);
            Sheet("GAS-Electricity", "G", 8, 2);
            // An empty row now sits between flats 1 and 2, so the parser must step over a blank
            // row inside the data.
            workbook.Worksheet("Najemcy").Row(3).InsertRowsAbove(1);

            var flats = ExportDocsUtil.ParseExcelFileWithAllFlats(RenameSheet(Save(workbook), "GAS-Electricity", "GAS/Electricity"));

            // The flats follow the tenant sheet: id 9, found only on the landlord sheet, gives no
            // flat.
            Assert.Equal(new[] { 1, 2 }, flats.Select(f => f.InternalId));
            var first = flats[0];
            // The expected texts give the mapping, for example TenantName from tenant column 3 and
            // Deposit from column 13.
            Assert.Equal(new[] { "N1.2", "N1.3", "N1.15", "N1.16", "N1.17", "N1.14", "N1.5", "N1.4", "N1.7", "N1.8", "N1.9", "N1.10", "N1.13" },
                new[] { first.Title, first.TenantName, first.TenantPhone, first.TenantEmail, first.ContractStatus, first.ContractEnd, first.UtilsValue,
                    first.AdministrationsValue, first.GasValue, first.GarageValue, first.RentValue, first.TALNEVEXValue, first.Deposit });
            Assert.Equal(new[] { "O1.5", "O1.10", "O1.11", "O1.13", "O1.3", "O1.4", "O1.8", "O1.14", "O1.16" },
                new[] { first.HasBalcony, first.PetAllowed, first.CountParkingSpots, first.AccountNumber, first.CountRooms, first.Floor, first.Size, first.Price, first.YearBuilt });
            Assert.Equal(new[] { "W1.3", "W1.4", "W1.5", "W1.7" }, new[] { first.LandlordName, first.LandlordPhone, first.LandlordEmail, first.LandlordImiona });
            Assert.Equal("A1.10", first.AdministrationsAccountNumber);
            // The garage comment uses columns 7 to 9 of the same Administracja row.
            Assert.Equal("link: A1.3, login: A1.4, password: A1.5", first.AdministrationsComment);
            Assert.Equal("link: A1.7, login: A1.8, password: A1.9", first.GarageComment);
            // Flat 1 has no gas row, so GasComment stays null rather than empty.
            Assert.Null(first.GasComment);
            var second = flats[1];
            Assert.Equal(("O2.5", null, null), (second.HasBalcony, second.LandlordName, second.AdministrationsComment));
            // The gas comment has two groups, Electricity from columns 3 to 5 and GAZ from 6 to 8,
            // and the sheet is found under its name with '/'.
            Assert.Equal("Electricity. link: G2.3, login: G2.4, password: G2.5. GAZ. link: G2.6, login: G2.7, password: G2.8", second.GasComment);
        }

        [Fact]
        public void CalculateFileHash_HashesTheWholeStreamFromItsStart()
        {
            // The export bytes only serve as file content to hash.
            var bytes = AccountingExport("nazwa").ToArray();
            var read = new MemoryStream(bytes);
            // Starting at the end checks that CalculateFileHash rewinds before hashing; the
            // expected value is the lowercase hex SHA-256 of all the bytes.
            read.Seek(0, SeekOrigin.End);

            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), ExportDocsUtil.CalculateFileHash(read));
        }
    }
}
