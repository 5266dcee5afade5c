/*
 * Operations for booking monthly rent, booking a new tenant's deposit and rent, and listing
 * reminder data.
 */
using BLL.DTO.Expenses;

namespace BLL.Interfaces
{
    public interface IExpensesService
    {
        Task MonthlyCharge();

        Task GenerateNewTenantInvoices(int flatId);

        Task<List<MonthlyReminderDTO>> GetDataMonthlyReminders();
    }
}
