/*
 * Builds the Polish rent-reminder body; InvariantCulture fixes the decimal point, so 2500 prints
 * as "2500.00 zł" and the deadline as dd.MM.yyyy.
 */
using System.Globalization;

namespace Web.Helpers
{
    public class UserHelper
    {
        public string GetMessageForMonthlyPaymentNotify(decimal monthlySum, DateTime paymentDeadline, string address)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Dzień dobry,\n\nprzypominamy, że do {0:dd.MM.yyyy} należy wpłacić czynsz w wysokości {1:0.00} zł za mieszkanie pod adresem {2}.\n\nPozdrawiamy,\nTALNEVEX",
                paymentDeadline, monthlySum, address);
        }
    }
}
