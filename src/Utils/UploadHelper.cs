/*
 * Resolves a field value into the UID of a MYOB AccountRight activity, purchase order, sales
 * order, account, item, job, tax code or currency. Each method first accepts any string that
 * parses as a Guid and returns it as the UID. Otherwise it builds a filter query limited to one
 * result, matching on DisplayID, Number or Code. It logs that query through the context and
 * fetches through the ApiClient, and most kinds try a second call when the first finds nothing. A
 * missing record raises a plain Exception naming the original value; the methods share no state
 * and need no call order.
 */
using System;
using System.Text.RegularExpressions;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.Sdk.Core;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;
using System.Linq;

namespace PriraTor.Connectors.MyobAccountRight.Utils
{
    internal static class UploadHelper
    {
        public static Guid GetActivityUidFromFieldValue(IContextBase context, ApiClient connection, string field_value)
        {
            // Handle Guid values.
            if (Guid.TryParse(field_value, out Guid activity_uid))
            {
                // Any format Guid.TryParse accepts is returned as is, with no API call and no
                // check that such a record exists.
                return activity_uid;
            }

            // Remove description.
            string lookup_value = Regex.Replace(field_value, " ?\\|\\|.+$", "");
            // Single quotes are doubled so a value like O'Neil becomes 'O''Neil' and the quoted
            // literal in the filter is not closed early.
            string query = $"$top=1&$filter=DisplayID eq '{lookup_value.Replace("'", "''")}'";

            context.LogDebugMessage(LogLevel.DEBUG, "Executing Activity Lookup: {0}", query);
            // The lookup runs first with the second flag false and, only when that yields nothing,
            // again with it true; what the flags select is decided inside ApiClient.
            var activity = connection.GetActivities(query, true, false, true).FirstOrDefault();
            if (activity == null)
            {
                activity = connection.GetActivities(query, true, true, true).FirstOrDefault();
            }
            // The message carries the original field_value, description included, so the user sees
            // exactly what they entered.
            if (activity == null) throw new Exception($"Activity number not found: {field_value}");
            context.LogDebugMessage(LogLevel.DEBUG, "Found Activity: {0}", activity.Name);
            return activity.UID;
        }

        public static Guid GetPurchaseOrderUidFromFieldValue(IContextBase context, ApiClient connection, string field_value)
        {
            // Handle Guid values.
            if (Guid.TryParse(field_value, out Guid purchase_order_uid))
            {
                return purchase_order_uid;
            }

            // Purchase order numbers get no description stripping, and the null-conditional turns
            // a null value into an empty literal, giving Number eq ''.
            string query = $"$top=1&$filter=Number eq '{field_value?.Replace("'", "''")}'";
            context.LogDebugMessage(LogLevel.DEBUG, "Executing purchase order lookup: {0}", query);

            // Unlike the activity, account, item, job, tax code and currency lookups, this is a
            // single call with all flags false and no retry.
            var item = connection.GetPurchaseOrders(query, false, false, false).FirstOrDefault();
            if (item == null) throw new Exception($"Purchase order number not found: {field_value}");
            context.LogDebugMessage(LogLevel.DEBUG, "Found purchase order: {0}", item.UID);
            return item.UID;
        }
        
        public static Guid GetSalesOrderUidFromFieldValue(IContextBase context, ApiClient connection, string field_value)
        {
            // Handle Guid values.
            if (Guid.TryParse(field_value, out Guid sales_order_uid))
            {
                return sales_order_uid;
            }

            string query = $"$top=1&$filter=Number eq '{field_value?.Replace("'", "''")}'";
            context.LogDebugMessage(LogLevel.DEBUG, "Executing sales order lookup: {0}", query);

            // Sales orders follow the same single-call pattern as purchase orders, with no
            // fallback query.
            var item = connection.GetSaleOrders(query, false, false, false).FirstOrDefault();
            if (item == null) throw new Exception($"Sales order number not found: {field_value}");
            context.LogDebugMessage(LogLevel.DEBUG, "Found sales order: {0}", item.UID);
            return item.UID;
        }

        public static Guid GetAccountUidFromFieldValue(IContextBase context, ApiClient connection, string field_value)
        {
            // Handle Guid values.
            if (Guid.TryParse(field_value, out Guid account_uid))
            {
                return account_uid;
            }

            // Remove description.
            string lookup_value = Regex.Replace(field_value, " ?\\|\\|.+$", "");
            // Accounts match on DisplayID like activities, so "1-1100 || Bank" queries DisplayID
            // eq '1-1100'.
            string query = $"$top=1&$filter=DisplayID eq '{lookup_value.Replace("'", "''")}'";

            context.LogDebugMessage(LogLevel.DEBUG, "Executing Account Lookup: {0}", query);
            var item = connection.GetAccounts(query, true, false, true).FirstOrDefault();
            if (item == null)
            {
                // A second call with the second flag true runs only when the first returns no
                // account.
                item = connection.GetAccounts(query, true, true, true).FirstOrDefault();
            }
            if (item == null) throw new Exception($"Account number not found: {field_value}");
            context.LogDebugMessage(LogLevel.DEBUG, "Found Account: {0}", item.Name);
            return item.UID;
        }

        public static Guid GetItemUidFromFieldValue(IContextBase context, ApiClient connection, string field_value)
        {
            // Handle Guid values.
            if (Guid.TryParse(field_value, out Guid item_uid))
            {
                return item_uid;
            }

            // Remove description.
            string lookup_value = Regex.Replace(field_value, " ?\\|\\|.+$", "");
            // Items match on Number rather than DisplayID, after the same description stripping.
            string query = $"$top=1&$filter=Number eq '{lookup_value.Replace("'", "''")}'";

            context.LogDebugMessage(LogLevel.DEBUG, "Executing Item Lookup: {0}", query);
            Item item = connection.GetItems(query, true, false, true).FirstOrDefault();
            if (item == null)
            {
                item = connection.GetItems(query, true, true, true).FirstOrDefault();
            }
            if (item == null) throw new Exception($"Item not found: {field_value}");
            context.LogDebugMessage(LogLevel.DEBUG, "Found Item: {0}", item.Name);
            return item.UID;
        }

        public static Guid GetJobUidFromFieldValue(IContextBase context, ApiClient connection, string field_value)
        {
            // Handle Guid values.
            if (Guid.TryParse(field_value, out Guid job_uid))
            {
                return job_uid;
            }

            // Remove description.
            string lookup_value = Regex.Replace(field_value, " ?\\|\\|.+$", "");
            // Jobs also filter on Number, so a value like "J100 || Fit-out" queries Number eq
            // 'J100'.
            string query = $"$top=1&$filter=Number eq '{lookup_value.Replace("'", "''")}'";

            context.LogDebugMessage(LogLevel.DEBUG, "Executing Job Lookup: {0}", query);
            var item = connection.GetJobs(query, true, false, true).FirstOrDefault();
            if (item == null)
            {
                item = connection.GetJobs(query, true, true, true).FirstOrDefault();
            }
            if (item == null) throw new Exception($"Job number not found: {field_value}");
            context.LogDebugMessage(LogLevel.DEBUG, "Found Job: {0}", item.Name);
            return item.UID;
        }
        public static Guid GetTaxCodeUidFromFieldValue(IContextBase context, ApiClient connection, string field_value)
        {
            // Handle Guid values.
            if (Guid.TryParse(field_value, out Guid tax_code_uid))
            {
                return tax_code_uid;
            }

            // Tax codes filter on Code with the raw value, so any " || description" suffix stays
            // in the query; a null value yields Code eq ''.
            string query = $"$top=1&$filter=Code eq '{field_value?.Replace("'", "''")}'";

            context.LogDebugMessage(LogLevel.DEBUG, "Executing Tax Code Lookup: {0}", query);
            var item = connection.GetTaxCodes(query, true, false, true).FirstOrDefault();
            if (item == null)
            {
                // As with the other retrying lookups, the second flag is switched to true only
                // after the first call returns nothing.
                item = connection.GetTaxCodes(query, true, true, true).FirstOrDefault();
            }
            if (item == null) throw new Exception($"Tax Code not found: {field_value}");
            context.LogDebugMessage(LogLevel.DEBUG, "Found Tax Code: {0}", item.Code);
            return item.UID;
        }
        public static Guid GetCurrencyUidFromFieldValue(IContextBase context, ApiClient connection, string field_value)
        {
            // Handle Guid values.
            if (Guid.TryParse(field_value, out Guid currency_uid))
            {
                return currency_uid;
            }

            // Currencies also filter on Code with no stripping, so an input like "AUD" queries
            // Code eq 'AUD'.
            string query = $"$top=1&$filter=Code eq '{field_value?.Replace("'", "''")}'";

            context.LogDebugMessage(LogLevel.DEBUG, "Executing Currency Lookup: {0}", query);
            var item = connection.GetCurrencies(query, true, false, true).FirstOrDefault();
            if (item == null)
            {
                item = connection.GetCurrencies(query, true, true, true).FirstOrDefault();
            }
            // When neither call finds the currency, the exception stops resolution and names the
            // unmatched input.
            if (item == null) throw new Exception($"Currency Code not found: {field_value}");
            context.LogDebugMessage(LogLevel.DEBUG, "Found Currency Code: " + item.Code);
            return item.UID;
        }
    }
}
