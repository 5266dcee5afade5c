/*
 * A flat and its tenant; an empty TenantName marks the flat vacant, and ExpensesService then skips
 * it.
 */
namespace BLL.Data
{
    public class Flat
    {
        public int Id { get; set; }

        public string Address { get; set; }

        public string TenantName { get; set; }

        public string TenantEmail { get; set; }

        public decimal MonthlySum { get; set; }

        public decimal Deposit { get; set; }
    }
}
