/*
 * Finds abandoned carts of registered accounts with one query, mails one reminder per cart, and
 * records each sent reminder so that later runs of the query skip that cart. RunAsync first reads
 * every matching cart ID and e-mail into a list and closes the reader before sending, so each
 * buildMail call opens its own reader for that cart's items. One SmtpClient is reused for all
 * mails. A failure on one cart is logged and collected, and the loop goes on with the next cart.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.Modules.Modules.Admin
{
    /// <summary>
    /// "RemindAbandonedCarts": sends one reminder e-mail for each abandoned cart: a cart of a
    /// registered account with an e-mail address, holding items, not turned into an order, last
    /// changed more than "Admin.AbandonedCarts.HoursAfter" hours ago (24) but within
    /// "Admin.AbandonedCarts.MaxDays" days (30), and not reminded yet. The mail lists the cart's
    /// items; it goes through the SMTP server of web.config system.net/mailSettings/smtp (sender
    /// "Admin.AbandonedCarts.From", else the sender set there). Sent reminders are kept in
    /// dbo.CART_CartReminder.
    /// </summary>
    public class RemindAbandonedCartsAction : AdminActionProcessor
    {
        public RemindAbandonedCartsAction(InShopModuleInfrastructure infrastructure) : base(infrastructure)
        {
        }

        public override string ActionName
        {
            get { return "RemindAbandonedCarts"; }
        }

        protected override async Task<InShopModuleActionProcessorResult> RunAsync(InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            // Both limits set the window for the last change. With the defaults, a cart qualifies
            // when it was last changed more than 24 hours and less than 30 days before the run;
            // both bounds are strict.
            int hoursAfter = Core.getWebConfigValue("Admin.AbandonedCarts.HoursAfter", 24);
            int maxDays = Core.getWebConfigValue("Admin.AbandonedCarts.MaxDays", 30);
            DateTime now = DateTime.Now;

            List<Tuple<int, string>> carts = new List<Tuple<int, string>>();
            // The last change is datChangedOn, or datCreatedOn when that is null. The three EXISTS
            // tests keep only carts that have at least one item, no order and no earlier reminder.
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                "SELECT CART_Cart.intIDCart, Account.strEmail FROM dbo.CART_Cart " +
                "INNER JOIN dbo.Account ON Account.intIDAccount = CART_Cart.intIDAccount " +
                "WHERE Account.strEmail IS NOT NULL AND Account.strEmail <> '' AND Account.bitAnonymous = 0 AND Account.bitEnabled = 1 " +
                "AND IsNull(CART_Cart.datChangedOn, CART_Cart.datCreatedOn) < @before " +
                "AND IsNull(CART_Cart.datChangedOn, CART_Cart.datCreatedOn) > @since " +
                "AND EXISTS (SELECT 1 FROM dbo.CART_CartItem WHERE CART_CartItem.intIDCart = CART_Cart.intIDCart) " +
                "AND NOT EXISTS (SELECT 1 FROM dbo.[Order] WHERE [Order].intIDCart = CART_Cart.intIDCart) " +
                "AND NOT EXISTS (SELECT 1 FROM dbo.CART_CartReminder WHERE CART_CartReminder.intIDCart = CART_Cart.intIDCart)",
                new SqlParameter("@before", now.AddHours(-hoursAfter)),
                new SqlParameter("@since", now.AddDays(-maxDays))))
            {
                while (await r.ReadAsync())
                    carts.Add(Tuple.Create(Convert.ToInt32(r[0]), Convert.ToString(r[1])));
            }

            Phase(abortable, "Send reminders");
            int sent = 0;
            List<string> errors = new List<string>();
            using (SmtpClient smtp = new SmtpClient())
            {
                foreach (Tuple<int, string> cart in carts)
                {
                    // An abort returns at once without Done; reminders already sent keep their
                    // CART_CartReminder rows.
                    if (IsAborted(abortable))
                        return new InShopModuleAsyncActionProcessorResult(false, null) { Error = "Aborted" };
                    try
                    {
                        // An invalid address makes MailAddress throw inside buildMail, and the
                        // catch below records it like a failed send.
                        using (MailMessage mail = await buildMail(cart.Item1, cart.Item2))
                        {
                            await smtp.SendMailAsync(mail);
                        }
                        // The reminder row is written only after SendMailAsync returns, so a cart
                        // whose mail failed gets no row and is picked up again by the next run.
                        await Core.DBEngineMod.ExecuteNonQueryAsync(CommandType.Text,
                            "INSERT INTO dbo.CART_CartReminder (intIDCart, strEmail, datSentOn) VALUES (@cart, @email, @now)",
                            new SqlParameter("@cart", cart.Item1),
                            new SqlParameter("@email", cart.Item2),
                            new SqlParameter("@now", DateTime.Now));
                        sent++;
                    }
                    catch (Exception ex)
                    {
                        errors.Add(string.Format("cart {0}: {1}", cart.Item1, ex.Message));
                        Write(logger, string.Format("RemindAbandonedCarts: cart {0} failed: {1}", cart.Item1, ex.Message));
                    }
                    // Progress counts handled carts, sent or failed, so it reaches carts.Count
                    // after the last cart.
                    Progress(abortable, sent + errors.Count, carts.Count);
                }
            }

            return Done(logger, string.Format("Abandoned carts: {0} found, {1} reminders sent", carts.Count, sent), errors);
        }

        /// <summary>
        /// Builds the mail for one cart; the caller disposes it. The items are read again here, so
        /// a cart whose items were removed after RunAsync's query gets a mail with an empty list.
        /// </summary>
        private async Task<MailMessage> buildMail(int idCart, string email)
        {
            StringBuilder body = new StringBuilder();
            body.AppendLine("Hello,");
            body.AppendLine();
            body.AppendLine("you left these items in your cart:");
            // Items come in intIDCartItem order. numAmount is printed as a double in invariant
            // culture, so 1.5 of a product named Cup gives the line "  1.5 x Cup" and 2 gives "  2
            // x Cup".
            using (SqlDataReader r = await Core.DBEngineMod.ExecuteReaderAsync(CommandType.Text,
                "SELECT Product.strName, CART_CartItem.numAmount FROM dbo.CART_CartItem " +
                "INNER JOIN dbo.Product ON Product.intIDProduct = CART_CartItem.intIDProduct " +
                "WHERE CART_CartItem.intIDCart = @cart ORDER BY CART_CartItem.intIDCartItem",
                new SqlParameter("@cart", idCart)))
            {
                while (await r.ReadAsync())
                    body.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0} x {1}", Convert.ToDouble(r[1]), Convert.ToString(r[0])));
            }
            body.AppendLine();
            body.AppendLine("Your cart is waiting for you.");

            MailMessage mail = new MailMessage();
            string from = Setting("Admin.AbandonedCarts.From", null);
            // An empty or missing setting leaves From unset on the message.
            if (!string.IsNullOrEmpty(from))
                mail.From = new MailAddress(from);
            mail.To.Add(new MailAddress(email));
            mail.Subject = Setting("Admin.AbandonedCarts.Subject", "Items left in your cart");
            mail.Body = body.ToString();
            // The body is plain text; UTF-8 for body and subject keeps product names with
            // non-ASCII characters intact.
            mail.BodyEncoding = Encoding.UTF8;
            mail.SubjectEncoding = Encoding.UTF8;
            return mail;
        }
    }
}
