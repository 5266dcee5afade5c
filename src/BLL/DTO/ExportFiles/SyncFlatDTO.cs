/*
 * Holds one flat as read from a workbook of several sheets, with every value kept as cell text.
 * The tests expect ExportDocsUtil.ParseExcelFileWithAllFlats to fill one instance per flat Id.
 */
namespace BLL.DTO.ExportFiles
{
    public class SyncFlatDTO
    {
        /// <summary>
        /// The Id column that joins the sheets; the flat list follows the tenant sheet's ids.
        /// </summary>
        public int InternalId { get; set; }
        public string Title { get; set; }
        public string TenantName { get; set; }
        public string TenantPhone { get; set; }
        public string TenantEmail { get; set; }
        public string ContractStatus { get; set; }
        public string ContractEnd { get; set; }
        public string UtilsValue { get; set; }
        public string AdministrationsValue { get; set; }
        public string GasValue { get; set; }
        public string GarageValue { get; set; }
        public string RentValue { get; set; }
        public string TALNEVEXValue { get; set; }
        public string Deposit { get; set; }
        public string HasBalcony { get; set; }
        public string PetAllowed { get; set; }
        public string CountParkingSpots { get; set; }
        public string AccountNumber { get; set; }
        public string CountRooms { get; set; }
        public string Floor { get; set; }
        public string Size { get; set; }
        public string Price { get; set; }
        public string YearBuilt { get; set; }
        /// <summary>
        /// The landlord fields stay null when the landlord sheet has no row for this Id.
        /// </summary>
        public string LandlordName { get; set; }
        public string LandlordPhone { get; set; }
        public string LandlordEmail { get; set; }
        public string LandlordImiona { get; set; }
        public string AdministrationsAccountNumber { get; set; }
        /// <summary>
        /// Each comment field is built from the link, login and password cells rather than copied
        /// from one cell, and stays null when no row matches.
        /// </summary>
        public string AdministrationsComment { get; set; }
        public string GarageComment { get; set; }
        public string GasComment { get; set; }
    }
}
