/*
 * Carries one rented flat's tenant email, address and monthly rent sum, used for reminders.
 */
namespace BLL.DTO.Expenses
{
    public class MonthlyReminderDTO
    {
        public string TenantEmail { get; set; }

        public string Address { get; set; }

        public decimal MonthlySum { get; set; }
    }
}
