/*
 * One charge booked against a flat through FlatId, such as a month's rent or a deposit.
 */
namespace BLL.Data
{
    public class Expense
    {
        public int Id { get; set; }

        public int FlatId { get; set; }

        public string Title { get; set; }

        public decimal Amount { get; set; }

        public DateTime Date { get; set; }
    }
}
