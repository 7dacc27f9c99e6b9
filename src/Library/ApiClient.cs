/*
 * Wraps the MYOB AccountRight SDK for one company file and one set of credentials. It reads lists
 * of records, loads single records by UID, and inserts bills, sales invoices, banking transactions
 * and payments. Reference-data lists can come from an in-memory cache that always holds the whole
 * collection and is filtered locally with LinqToQuerystring after the query is sanitised;
 * transaction lists always go to the server for a single page. Most SDK calls go through GetRange,
 * Get or Insert into BaseCall, where ProcessException decides per failure whether to rethrow at
 * once or allow retries (one after Unauthorized or GatewayTimeout, three with growing sleeps on a
 * rate limit). The public upload and payment methods catch every failure and report it as a false
 * result plus an error message, and where a UID is returned it is parsed from the last segment of
 * the URI the SDK hands back.
 */
using PriraTor.Connectors.MyobAccountRight.Library.Extensions;
using PriraTor.Connectors.Sdk.Cache;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using LinqToQuerystring;
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.Banking;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Contracts.Version2.TimeBilling;
using MYOB.AccountRight.SDK.Services;
using MYOB.AccountRight.SDK.Services.Banking;
using MYOB.AccountRight.SDK.Services.Contact;
using MYOB.AccountRight.SDK.Services.GeneralLedger;
using MYOB.AccountRight.SDK.Services.Inventory;
using MYOB.AccountRight.SDK.Services.Purchase;
using MYOB.AccountRight.SDK.Services.Sale;
using MYOB.AccountRight.SDK.Services.TimeBilling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace PriraTor.Connectors.MyobAccountRight.Library
{
    // This class retrieves data from MYOB.
    internal class ApiClient
    {
        /// <summary>
        /// TimeSpan.FromMinutes turns this into the CacheLifetime of every cache that
        /// QueryItemsWithCaching creates.
        /// </summary>
        private const int CACHE_LIFETIME = 30; //minutes

        /// <summary>
        /// Every method logs through this context, and the ApiCommunicationException Log extension
        /// also writes to it.
        /// </summary>
        private readonly IContextBase _context;  // Connector context
        /// <summary>
        /// Holds the named reference-data caches. The name passed to it alone picks the cache, so
        /// each getter below uses its own name.
        /// </summary>
        private readonly CacheManager _cacheManager;  // Memory cache

        /// <summary>
        /// ApiSession, CompanyFile and Credentials are fixed for the client's lifetime;
        /// ThrowIfCompanyFileNotSelected exists because CompanyFile may still be null.
        /// </summary>
        public ApiClient(IContextBase context, BaseApiSession api_session, CompanyFile company_file, ICompanyFileCredentials credentials)
        {
            _context = context;

            ApiSession = api_session;
            CompanyFile = company_file;
            Credentials = credentials;

            // GetClientCache reads the three properties assigned just above, so this line has to
            // stay after them.
            _cacheManager = ApiSession.GetClientCache(CompanyFile, Credentials);
        }

        // -- API Session --
        public BaseApiSession ApiSession { get; }

        // -- Company File --
        public CompanyFile CompanyFile { get; }

        // Credentials
        public ICompanyFileCredentials Credentials { get; }

        /// <summary>
        /// This getter shows the pattern shared by all the reference-data getters. With use_cache
        /// false, odata_query goes to the server and fetch_all_pages decides whether NextPageLink
        /// is followed. With use_cache true, the whole collection is held under "Activities" and
        /// odata_query only filters it in memory, so fetch_all_pages has no effect.
        /// </summary>
        public List<Activity> GetActivities(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            return QueryItemsWithCaching<ActivityService, Activity>("Activities", odata_query, use_cache, force_refresh, fetch_all_pages);
        }

        public List<Account> GetAccounts(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            return QueryItemsWithCaching<AccountService, Account>("Accounts", odata_query, use_cache, force_refresh, fetch_all_pages);
        }

        public List<Currency> GetCurrencies(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            return QueryItemsWithCaching<CurrencyService, Currency>("Currencies", odata_query, use_cache, force_refresh, fetch_all_pages);
        }

        public List<Customer> GetCustomers(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            return QueryItemsWithCaching<CustomerService, Customer>("Customers", odata_query, use_cache, force_refresh, fetch_all_pages);
        }

        public List<Employee> GetEmployees(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            return QueryItemsWithCaching<EmployeeService, Employee>("Employees", odata_query, use_cache, force_refresh, fetch_all_pages);
        }

        public List<Supplier> GetSuppliers(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            return QueryItemsWithCaching<SupplierService, Supplier>("Suppliers", odata_query, use_cache, force_refresh, fetch_all_pages);
        }

        public List<TaxCode> GetTaxCodes(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            return QueryItemsWithCaching<TaxCodeService, TaxCode>("TaxCodes", odata_query, use_cache, force_refresh, fetch_all_pages);
        }

        public List<Job> GetJobs(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            return QueryItemsWithCaching<JobService, Job>("Jobs", odata_query, use_cache, force_refresh, fetch_all_pages);
        }

        public List<Category> GetCategories(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            return QueryItemsWithCaching<CategoryService, Category>("Categories", odata_query, use_cache, force_refresh, fetch_all_pages);
        }

        /// <summary>
        /// Each cache name must stay distinct per entity type, because GetItems&lt;T&gt; is looked
        /// up by that name only.
        /// </summary>
        public List<Item> GetItems(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            return QueryItemsWithCaching<ItemService, Item>("Items", odata_query, use_cache, force_refresh, fetch_all_pages);
        }

        /// <summary>
        /// Bills are never cached or read past one page. Both flags only produce a debug log,
        /// force_refresh is not read, and the result is whatever first page the server returns for
        /// odata_query.
        /// </summary>
        public List<Bill> GetPurchaseBills(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            if (use_cache)
                _context.LogDebugMessage(LogLevel.Debug, "GetPurchaseBills: Ignoring request for caching. This would return too many results");

            if (fetch_all_pages)
                _context.LogDebugMessage(LogLevel.Debug, "GetPurchaseBills: Ignoring request for fetching all pages. This would return too many results");

            // fetch_all_pages keeps its default of false here, so NextPageLink is never followed.
            return FetchItems<BillService, Bill>(odata_query);
        }

        /// <summary>
        /// Behaves the same as GetPurchaseBills: one server page, with the caching and paging flags
        /// only logged.
        /// </summary>
        public List<Invoice> GetSaleInvoices(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            if (use_cache)
                _context.LogDebugMessage(LogLevel.Debug, "GetSaleInvoices: Ignoring request for caching. This would return too many results");

            if (fetch_all_pages)
                _context.LogDebugMessage(LogLevel.Debug, "GetSaleInvoices: Ignoring request for fetching all pages. This would return too many results");

            return FetchItems<InvoiceService, Invoice>(odata_query);
        }

        /// <summary>
        /// Behaves the same as GetPurchaseBills: one server page, with the caching and paging flags
        /// only logged.
        /// </summary>
        public List<Order> GetSaleOrders(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            if (use_cache)
                _context.LogDebugMessage(LogLevel.Debug, "GetSaleOrders: Ignoring request for caching. This would return too many results");

            if (fetch_all_pages)
                _context.LogDebugMessage(LogLevel.Debug, "GetSaleOrders: Ignoring request for fetching all pages. This would return too many results");

            return FetchItems<OrderService, Order>(odata_query);
        }

        /// <summary>
        /// ConvertPurchaseOrderToBill calls this with a $top=1 filter on Number to find an order
        /// and its layout type.
        /// </summary>
        public List<PurchaseOrder> GetPurchaseOrders(string odata_query = null, bool use_cache = false, bool force_refresh = false, bool fetch_all_pages = false)
        {
            if (use_cache)
                _context.LogDebugMessage(LogLevel.Debug, "GetPurchaseOrders: Ignoring request for caching. This would return too many results");

            if (fetch_all_pages)
                _context.LogDebugMessage(LogLevel.Debug, "GetPurchaseOrders: Ignoring request for fetching all pages. This would return too many results");

            // Returns the list form of the order, which the conversion uses only for OrderType and
            // UID.
            return FetchItems<PurchaseOrderService, PurchaseOrder>(odata_query);
        }

        private delegate List<T> QueryItemsDelegate<T>(string odata_query, bool fetch_all_pages);

        private void ThrowIfCompanyFileNotSelected()
        {
            // Throws a plain Exception. The public methods' general catch turns it into the error
            // message "No company file selected".
            if (CompanyFile == null)
                throw new Exception("No company file selected");
        }

        // PURCHASE ORDERS
        private ItemPurchaseOrder GetItemPurchaseOrder(Guid purchase_order_uid)
        {
            // ConvertPurchaseOrderToBill calls this once the list record shows the Item layout.
            // ToItemBill converts the typed record loaded here.
            ThrowIfCompanyFileNotSelected();

            // A fresh service object is created on every call, and none is kept between calls.
            var purchase_order_service = ApiSession.CreateService<ItemPurchaseOrderService>();

            // Goes through Get and so through BaseCall, so an Unauthorized, GatewayTimeout or
            // rate-limit failure may be retried before it surfaces.
            return Get<ItemPurchaseOrderService, ItemPurchaseOrder>(purchase_order_service, CompanyFile, purchase_order_uid, Credentials);
        }

        private MiscellaneousPurchaseOrder GetMiscellaneousPurchaseOrder(Guid purchase_order_uid)
        {
            // Same steps as GetItemPurchaseOrder, for the Miscellaneous layout.
            ThrowIfCompanyFileNotSelected();

            var purchase_order_service = ApiSession.CreateService<MiscellaneousPurchaseOrderService>();

            return Get<MiscellaneousPurchaseOrderService, MiscellaneousPurchaseOrder>(purchase_order_service, CompanyFile, purchase_order_uid, Credentials);
        }

        private ProfessionalPurchaseOrder GetProfessionalPurchaseOrder(Guid purchase_order_uid)
        {
            // Same steps as GetItemPurchaseOrder, for the Professional layout.
            ThrowIfCompanyFileNotSelected();

            var purchase_order_service = ApiSession.CreateService<ProfessionalPurchaseOrderService>();

            return Get<ProfessionalPurchaseOrderService, ProfessionalPurchaseOrder>(purchase_order_service, CompanyFile, purchase_order_uid, Credentials);
        }

        private ServicePurchaseOrder GetServicePurchaseOrder(Guid purchase_order_uid)
        {
            // Same steps as GetItemPurchaseOrder, for the Service layout.
            ThrowIfCompanyFileNotSelected();

            var purchase_order_service = ApiSession.CreateService<ServicePurchaseOrderService>();

            return Get<ServicePurchaseOrderService, ServicePurchaseOrder>(purchase_order_service, CompanyFile, purchase_order_uid, Credentials);
        }

        // BILLS
        private Guid InsertItemPurchaseBill(ItemBill bill)
        {
            // Inserts via the Insert helper, which retries through BaseCall, and turns the
            // returned location string into the new bill's UID.
            ThrowIfCompanyFileNotSelected();

            _context.LogDebugMessage(LogLevel.Trace, "Initialising ItemBillService");
            var item_bill_service = ApiSession.CreateService<ItemBillService>();

            _context.LogDebugMessage(LogLevel.Trace, "Inserting item bill entry");
            // Insert returns the new record's URI as a string, not an object. This string is the
            // only place the new UID can be read from.
            string bill_ref = Insert<ItemBillService, ItemBill>(item_bill_service, CompanyFile, bill, Credentials);
            _context.LogDebugMessage(LogLevel.Trace, "Bill Url = " + bill_ref);
            // new Uri throws UriFormatException if the string is not an absolute URI. Guid.Parse
            // throws if the last segment is not a GUID. Either exception reaches the caller's
            // catch block.
            return GetUidFromTransactionUri(new Uri(bill_ref));
        }

        private Guid InsertMiscellaneousPurchaseBill(MiscellaneousBill bill)
        {
            // Same insert-and-parse steps as InsertItemPurchaseBill, for a miscellaneous bill.
            ThrowIfCompanyFileNotSelected();

            _context.LogDebugMessage(LogLevel.Trace, "Initialising MiscellaneousBillService");
            var miscellaneous_bill_service = ApiSession.CreateService<MiscellaneousBillService>();

            _context.LogDebugMessage(LogLevel.Trace, "Inserting miscellaneous bill entry");
            string bill_ref = Insert<MiscellaneousBillService, MiscellaneousBill>(miscellaneous_bill_service, CompanyFile, bill, Credentials);
            _context.LogDebugMessage(LogLevel.Trace, "Bill Url = " + bill_ref);
            return GetUidFromTransactionUri(new Uri(bill_ref));
        }

        private Guid InsertProfessionalPurchaseBill(ProfessionalBill bill)
        {
            // Same insert-and-parse steps as InsertItemPurchaseBill, for a professional bill.
            ThrowIfCompanyFileNotSelected();

            _context.LogDebugMessage(LogLevel.Trace, "Initialising ProfessionalBillService");
            var professional_bill_service = ApiSession.CreateService<ProfessionalBillService>();

            _context.LogDebugMessage(LogLevel.Trace, "Inserting professional bill entry");
            string bill_ref = Insert<ProfessionalBillService, ProfessionalBill>(professional_bill_service, CompanyFile, bill, Credentials);
            _context.LogDebugMessage(LogLevel.Trace, "Bill Url = " + bill_ref);
            return GetUidFromTransactionUri(new Uri(bill_ref));
        }

        private Guid InsertServicePurchaseBill(ServiceBill bill)
        {
            // Same insert-and-parse steps as InsertItemPurchaseBill, for a service bill.
            ThrowIfCompanyFileNotSelected();

            _context.LogDebugMessage(LogLevel.Trace, "Initialising ServiceBillService");
            var service_bill_service = ApiSession.CreateService<ServiceBillService>();

            _context.LogDebugMessage(LogLevel.Trace, "Inserting service bill entry");
            string bill_ref = Insert<ServiceBillService, ServiceBill>(service_bill_service, CompanyFile, bill, Credentials);
            _context.LogDebugMessage(LogLevel.Trace, "Bill Url = " + bill_ref);
            return GetUidFromTransactionUri(new Uri(bill_ref));
        }

        public CurrentUser GetCurrentUser()
        {
            ThrowIfCompanyFileNotSelected();

            // Calls the SDK directly instead of through BaseCall, so no retries apply, and
            // exceptions reach the caller uncaught.
            return ApiSession.CreateService<CurrentUserService>().Get(CompanyFile, Credentials);
        }

        /// <summary>
        /// Picks one of four converters on PurchaseInvoice by layout and the matching insert
        /// method. It returns true with the new UID, or false with error_message set, and never
        /// throws. invoice_uid stays Guid.Empty whenever the insert fails, because it is assigned
        /// only after the insert returns.
        /// </summary>
        public bool UploadPurchaseInvoice(BillType layout, PurchaseInvoice invoice, out Guid invoice_uid, out string error_message)
        {
            invoice_uid = Guid.Empty;  // default response
            error_message = "";
            try
            {
                switch (layout)
                {
                    case BillType.Item:
                        invoice_uid = InsertItemPurchaseBill(invoice.AsItemBill());
                        break;
                    case BillType.Miscellaneous:
                        invoice_uid = InsertMiscellaneousPurchaseBill(invoice.AsMiscellaneousBill());
                        break;
                    case BillType.Professional:
                        invoice_uid = InsertProfessionalPurchaseBill(invoice.AsProfessionalBill());
                        break;
                    case BillType.Service:
                        invoice_uid = InsertServicePurchaseBill(invoice.AsServiceBill());
                        break;
                    default:
                        // Any BillType value without a case, such as an integer cast to the enum,
                        // lands here. The catch below turns the ArgumentException into
                        // error_message.
                        throw new ArgumentException($"Invalid purchase bill type '{layout}'");
                }

                _context.LogDebugMessage(LogLevel.Trace, $"Bill UID = {invoice_uid}");
                return true;
            }
            catch (ApiCommunicationException ex) // SDK Confirmed
            {
                // Receives SDK failures that BaseCall rethrew, either at once or after the retries
                // ProcessException allowed ran out. FormatUserErrorMessage builds the text shown
                // to the user.
                ex.Log(_context);
                error_message = ex.FormatUserErrorMessage();
            }
            catch (Exception ex)
            {
                // Receives every other failure, such as the layout ArgumentException, a conversion
                // error from an As*Bill method, or a URI or GUID parse error.
                _context.LogException(LogLevel.Error, ex);
                error_message = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Looks up an order by number, loads its full typed record, converts it to a bill of the
        /// same layout, lets the caller edit the bill, then inserts it. error_message starts as
        /// null here, unlike the empty string the other methods use, so on success it stays null.
        /// </summary>
        public bool ConvertPurchaseOrderToBill(string order_number, Action<Bill> update_bill_before_save, out Guid invoice_uid, out string error_message)
        {
            invoice_uid = Guid.Empty;  // default response
            error_message = null;
            try
            {
                _context.LogDebugMessage(LogLevel.Trace, "Getting purchase order '" + order_number + "' for conversion to bill");
                // Single quotes are doubled, as OData string literals require. For example, order
                // O'Brien-1 becomes Number eq 'O''Brien-1'. A null order_number becomes Number eq
                // '' through the ?. operator and string concatenation.
                var purchase_order = GetPurchaseOrders("$top=1&$filter=Number eq '" + order_number?.Replace("'", "''") + "'").FirstOrDefault();
                // Finding no order is reported through the general catch as "Purchase order number
                // not found: " followed by the number.
                if (purchase_order == null)
                    throw new Exception("Purchase order number not found: " + order_number);

                _context.LogDebugMessage(LogLevel.Trace, $"Order Type = {purchase_order.OrderType}");
                // OrderType from the list record chooses the typed service that loads the full
                // order, the To*Bill converter and the insert method.
                switch (purchase_order.OrderType)
                {
                    case OrderLayoutType.Item:
                        var item_bill = GetItemPurchaseOrder(purchase_order.UID).ToItemBill();
                        // The callback runs after conversion and before insert, so any change it
                        // makes is saved with the bill. A null callback throws
                        // NullReferenceException here, after the order has been read but before
                        // anything is written, and the general catch reports it.
                        update_bill_before_save(item_bill);
                        invoice_uid = InsertItemPurchaseBill(item_bill);
                        break;
                    case OrderLayoutType.Miscellaneous:
                        var miscellaneous_bill = GetMiscellaneousPurchaseOrder(purchase_order.UID).ToMiscellaneousBill();
                        update_bill_before_save(miscellaneous_bill);
                        invoice_uid = InsertMiscellaneousPurchaseBill(miscellaneous_bill);
                        break;
                    case OrderLayoutType.Professional:
                        var professional_bill = GetProfessionalPurchaseOrder(purchase_order.UID).ToProfessionalBill();
                        update_bill_before_save(professional_bill);
                        invoice_uid = InsertProfessionalPurchaseBill(professional_bill);
                        break;
                    case OrderLayoutType.Service:
                        var service_bill = GetServicePurchaseOrder(purchase_order.UID).ToServiceBill();
                        update_bill_before_save(service_bill);
                        invoice_uid = InsertServicePurchaseBill(service_bill);
                        break;
                    default:
                        // A layout without a case here is reported as an error, and no bill is
                        // written.
                        throw new ArgumentException($"Invalid purchase order type '{purchase_order.OrderType}'");
                }

                _context.LogDebugMessage(LogLevel.Trace, $"Bill UID = {invoice_uid}");
                return true;
            }
            catch (ApiCommunicationException ex) // SDK Confirmed
            {
                ex.Log(_context);
                error_message = ex.FormatUserErrorMessage();
            }
            catch (Exception ex)
            {
                _context.LogException(LogLevel.Error, ex);
                error_message = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Handles five layouts, including TimeBilling. Each case inserts inline through the Insert
        /// helper, and one UID parse after the switch covers every layout.
        /// </summary>
        public bool UploadSalesInvoice(InvoiceLayoutType layout, SalesInvoice invoice, out Guid invoice_uid, out string error_message)
        {
            invoice_uid = Guid.Empty;  // default response
            error_message = "";
            try
            {
                // Every case that does not throw assigns this variable, which satisfies C#
                // definite assignment for its use after the switch.
                string invoice_ref;

                switch (layout)
                {
                    case InvoiceLayoutType.Item:
                        _context.LogDebugMessage(LogLevel.Trace, "Initialising ItemInvoiceService");
                        var item_invoice_service = ApiSession.CreateService<ItemInvoiceService>();
                        _context.LogDebugMessage(LogLevel.Trace, "Uploading item invoice entry");
                        // The As*Invoice converter runs as an argument, so a conversion failure
                        // happens before any SDK call.
                        invoice_ref = Insert<ItemInvoiceService, ItemInvoice>(item_invoice_service, CompanyFile, invoice.AsItemInvoice(), Credentials);
                        break;
                    case InvoiceLayoutType.Miscellaneous:
                        _context.LogDebugMessage(LogLevel.Trace, "Initialising MiscellaneousInvoiceService");
                        var miscellaneous_invoice_service = ApiSession.CreateService<MiscellaneousInvoiceService>();
                        _context.LogDebugMessage(LogLevel.Trace, "Uploading miscellaneous invoice entry");
                        invoice_ref = Insert<MiscellaneousInvoiceService, MiscellaneousInvoice>(miscellaneous_invoice_service, CompanyFile, invoice.AsMiscellaneousInvoice(), Credentials);
                        break;
                    case InvoiceLayoutType.Professional:
                        _context.LogDebugMessage(LogLevel.Trace, "Initialising ProfessionalInvoiceService");
                        var professional_invoice_service = ApiSession.CreateService<ProfessionalInvoiceService>();
                        _context.LogDebugMessage(LogLevel.Trace, "Uploading professional invoice entry");
                        invoice_ref = Insert<ProfessionalInvoiceService, ProfessionalInvoice>(professional_invoice_service, CompanyFile, invoice.AsProfessionalInvoice(), Credentials);
                        break;
                    case InvoiceLayoutType.Service:
                        _context.LogDebugMessage(LogLevel.Trace, "Initialising ServiceInvoiceService");
                        var service_invoice_service = ApiSession.CreateService<ServiceInvoiceService>();
                        _context.LogDebugMessage(LogLevel.Trace, "Uploading service invoice entry");
                        invoice_ref = Insert<ServiceInvoiceService, ServiceInvoice>(service_invoice_service, CompanyFile, invoice.AsServiceInvoice(), Credentials);
                        break;
                    case InvoiceLayoutType.TimeBilling:
                        _context.LogDebugMessage(LogLevel.Trace, "Initialising TimeBillingInvoiceService");
                        var time_billing_invoice_service = ApiSession.CreateService<TimeBillingInvoiceService>();
                        _context.LogDebugMessage(LogLevel.Trace, "Uploading time billing invoice entry");
                        invoice_ref = Insert<TimeBillingInvoiceService, TimeBillingInvoice>(time_billing_invoice_service, CompanyFile, invoice.AsTimeBillingInvoice(), Credentials);
                        break;
                    default:
                        // An undefined layout value is reported through the general catch, and
                        // nothing is inserted.
                        throw new ArgumentException($"Invalid sales invoice type '{layout}'");
                }

                _context.LogDebugMessage(LogLevel.Trace, "Invoice Url = " + invoice_ref);
                // Same parse as GetUidFromTransactionUri elsewhere: the last path segment of the
                // returned URI becomes the UID.
                invoice_uid = GetUidFromTransactionUri(new Uri(invoice_ref));
                _context.LogDebugMessage(LogLevel.Trace, $"Invoice UID = {invoice_uid}");
                return true;
            }
            catch (ApiCommunicationException ex) // SDK Confirmed
            {
                ex.Log(_context);
                error_message = ex.FormatUserErrorMessage();
            }
            catch (Exception ex)
            {
                _context.LogException(LogLevel.Error, ex);
                error_message = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Calls banking_service.Insert directly instead of the Insert helper, so BaseCall's retry
        /// rules do not apply and the first SDK failure is what gets reported.
        /// </summary>
        public bool InsertReceiveMoneyTransaction(ReceiveMoneyTxn transaction, out Guid transaction_uid, out string error_message)
        {
            transaction_uid = Guid.Empty;  // default response
            error_message = "";

            try
            {
                ThrowIfCompanyFileNotSelected();

                _context.LogDebugMessage(LogLevel.Trace, "Initialising ReceiveMoneyTxnService");
                var banking_service = ApiSession.CreateService<ReceiveMoneyTxnService>();
                _context.LogDebugMessage(LogLevel.Trace, "Inserting receive money transaction");
                var transaction_ref = banking_service.Insert(CompanyFile, transaction, Credentials);
                // Parsing happens before the URL is logged, so a reference that fails to parse
                // goes to the catch without its URL appearing in the trace log.
                transaction_uid = GetUidFromTransactionUri(new Uri(transaction_ref));

                _context.LogDebugMessage(LogLevel.Trace, "Transaction URL = " + transaction_ref);
                _context.LogDebugMessage(LogLevel.Trace, $"Transaction UID = {transaction_uid}");

                return true;
            }
            catch (ApiCommunicationException ex) // SDK Confirmed
            {
                ex.Log(_context);
                error_message = ex.FormatUserErrorMessage();
            }
            catch (Exception ex)
            {
                _context.LogException(LogLevel.Error, ex);
                error_message = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Same flow as InsertReceiveMoneyTransaction, for a spend money transaction, and also
        /// without BaseCall retries.
        /// </summary>
        public bool InsertSpendMoneyTransaction(SpendMoneyTxn transaction, out Guid transaction_uid, out string error_message)
        {
            transaction_uid = Guid.Empty;  // default response
            error_message = "";

            try
            {
                ThrowIfCompanyFileNotSelected();

                _context.LogDebugMessage(LogLevel.Trace, "Initialising SpendMoneyTxnService");
                var banking_service = ApiSession.CreateService<SpendMoneyTxnService>();
                _context.LogDebugMessage(LogLevel.Trace, "Inserting spend money transaction");
                var transaction_ref = banking_service.Insert(CompanyFile, transaction, Credentials);
                transaction_uid = GetUidFromTransactionUri(new Uri(transaction_ref));

                _context.LogDebugMessage(LogLevel.Trace, "Transaction URL = " + transaction_ref);
                _context.LogDebugMessage(LogLevel.Trace, $"Transaction UID = {transaction_uid}");

                return true;
            }
            catch (ApiCommunicationException ex) // SDK Confirmed
            {
                ex.Log(_context);
                error_message = ex.FormatUserErrorMessage();
            }
            catch (Exception ex)
            {
                _context.LogException(LogLevel.Error, ex);
                error_message = ex.Message;
            }

            return false;
        }

        private Guid GetUidFromTransactionUri(Uri transaction_uri)
        {
            // Uri.Segments keeps a trailing '/' on every segment except the last. So for a path
            // ending in /Item/{uid}, Last() is the bare uid. A path ending in '/' would give a
            // segment that Guid.Parse rejects with FormatException.
            return Guid.Parse(transaction_uri.Segments.Last());
        }

        /// <summary>
        /// Returns null with error_message set when the read fails, so callers must check the
        /// result. It does not call ThrowIfCompanyFileNotSelected first.
        /// </summary>
        public Bill GetBillByUid(Guid bill_uid, out string error_message)
        {
            Bill bill = null;  // default response
            error_message = "";

            try
            {
                _context.LogDebugMessage(LogLevel.Trace, "Initialising bill service");
                var bill_service = ApiSession.CreateService<BillService>();

                _context.LogDebugMessage(LogLevel.Trace, "Getting bill by UID: {0}", bill_uid);
                // Goes through Get and BaseCall, so retryable SDK failures are attempted again
                // before they land in the catch blocks below.
                bill = Get<BillService, Bill>(bill_service, CompanyFile, bill_uid, Credentials);
            }
            catch (ApiCommunicationException ex)
            {
                ex.Log(_context);
                error_message = ex.FormatUserErrorMessage();
            }
            catch (Exception ex)
            {
                _context.LogException(LogLevel.Error, ex);
                error_message = ex.Message;
            }

            return bill;
        }

        /// <summary>
        /// Same flow as GetBillByUid, through InvoiceService: null plus error_message on failure.
        /// </summary>
        public Invoice GetInvoiceByUid(Guid invoice_uid, out string error_message)
        {
            Invoice invoice = null;  // default response
            error_message = "";

            try
            {
                _context.LogDebugMessage(LogLevel.Trace, "Initialising invoice service");
                var invoice_service = ApiSession.CreateService<InvoiceService>();

                _context.LogDebugMessage(LogLevel.Trace, "Getting invoice by UID: {0}", invoice_uid);
                invoice = Get<InvoiceService, Invoice>(invoice_service, CompanyFile, invoice_uid, Credentials);
            }
            catch (ApiCommunicationException ex)
            {
                ex.Log(_context);
                error_message = ex.FormatUserErrorMessage();
            }
            catch (Exception ex)
            {
                _context.LogException(LogLevel.Error, ex);
                error_message = ex.Message;
            }

            return invoice;
        }

        /// <summary>
        /// Builds a SupplierPayment for purchase_uid from payment_fields and inserts it through the
        /// Insert helper. The returned reference is only logged and not parsed, so success is
        /// reported as a bare true.
        /// </summary>
        public bool PaySupplierBill(SupplierPaymentFields payment_fields, Guid purchase_uid, out string error_message)
        {
            bool post_success = false;  // default response
            error_message = "";

            try
            {
                _context.LogDebugMessage(LogLevel.Trace, "Initialising supplier payment service");
                var supplier_payment_service = ApiSession.CreateService<SupplierPaymentService>();

                _context.LogDebugMessage(LogLevel.Trace, "Paying supplier bill: {0}", purchase_uid);
                // The type arguments of Insert are inferred from the service and the converted
                // payment.
                var payment_ref = Insert(supplier_payment_service, CompanyFile, payment_fields.AsSupplierPayment(purchase_uid), Credentials);
                _context.LogDebugMessage(LogLevel.Trace, "Payment Url = " + payment_ref);
                post_success = true;
            }
            catch (ApiCommunicationException ex) // SDK Confirmed if paying a supplier goes wrong from our app, it raises in internal server error with no information about why.
            {
                // ProcessException rethrows a 500 at once, through its default case, so this
                // branch sees it after a single attempt. The fixed message replaces
                // FormatUserErrorMessage for this status only.
                if (ex.StatusCode == HttpStatusCode.InternalServerError)
                {
                    ex.Log(_context);
                    _context.LogDebugMessage(LogLevel.Warning, "No error details available, check the payment account is valid");
                    error_message = "Supplier payment failed, check if the account is valid for this payment";
                    post_success = false;                
                }
                else
                {
                    ex.Log(_context);
                    error_message = ex.FormatUserErrorMessage();
                    post_success = false;
                }
            }
            catch (Exception ex)
            {
                _context.LogException(LogLevel.Error, ex);
                error_message = ex.Message;
                post_success = false;
            }
            return post_success;
        }

        /// <summary>
        /// Same flow as PaySupplierBill, for a customer payment against invoice_uid, with the same
        /// special message for a 500.
        /// </summary>
        public bool PayCustomerInvoice(CustomerPaymentFields payment_fields, Guid invoice_uid, out string error_message)
        {
            bool post_success = false;  // default response
            error_message = "";

            try
            {
                _context.LogDebugMessage(LogLevel.Trace, "Initialising CustomerPaymentService");
                var customer_payment_service = ApiSession.CreateService<CustomerPaymentService>();

                _context.LogDebugMessage(LogLevel.Trace, $"Paying customer invoice: {invoice_uid}");
                var payment_ref = Insert(customer_payment_service, CompanyFile, payment_fields.AsCustomerPayment(invoice_uid), Credentials);
                _context.LogDebugMessage(LogLevel.Trace, "Payment Url = " + payment_ref);
                post_success = true;
            }
            catch (ApiCommunicationException ex) // SDK Confirmed - if paying a customer goes wrong from our app, it raises in internal server error with no information about why.
            {
                // A 500 gets a fixed hint about the payment account. Every other status uses the
                // formatted SDK error.
                if (ex.StatusCode == HttpStatusCode.InternalServerError)
                {
                    ex.Log(_context);
                    _context.LogDebugMessage(LogLevel.Warning, "No error details available, check the payment account is valid");
                    error_message = "Customer payment failed, check if the account is valid for this payment";
                    post_success = false;
                }
                else
                {
                    ex.Log(_context);
                    error_message = ex.FormatUserErrorMessage();
                    post_success = false;
                }
            }
            catch (Exception ex)
            {
                _context.LogException(LogLevel.Error, ex);
                error_message = ex.Message;
                post_success = false;
            }
            return post_success;
        }

        // This is an internally used function.
        internal static T GuidToLink<T>(Guid? item_guid) where T : BaseLink, new()
        {
            // With no GUID it returns default(T), so an absent id gives no link at all rather than
            // a link with an empty UID. With a GUID it creates a new T whose only member set here
            // is UID.
            T result = default(T);
            if (item_guid.HasValue)
            {
                result = new T
                {
                    UID = item_guid.Value
                };
            }
            return result;
        }

        /// <summary>
        /// Reads the first page for query_string, then, if fetch_all_pages is set, keeps following
        /// NextPageLink. Each page request passes through GetRange and BaseCall and may be retried.
        /// If a later page still fails, the exception propagates and the pages already read are
        /// dropped.
        /// </summary>
        private List<T> FetchItems<S, T>(string query_string, bool fetch_all_pages = false) where S : ReadableRangeService<T> where T : class
        {
            ThrowIfCompanyFileNotSelected();

            _context.LogDebugMessage(LogLevel.Trace, "Initialising " + typeof(S).Name);

            var service = ApiSession.CreateService<S>();

            _context.LogDebugMessage(LogLevel.Trace, "Fetching items: GET /" + service.Route + "?" + query_string);
            var collection = GetRange<S, T>(service, CompanyFile, query_string, Credentials);
            // Items.Count() is the size of this page. collection.Count is the total the server
            // reports for the whole query.
            _context.LogDebugMessage(LogLevel.Trace, $"Fetch returned {collection.Items.Count()} items. TotalCount={collection.Count}");

            var items = new List<T>(collection.Items);

            if (fetch_all_pages)
            {
                // The loop ends only when the server sends no NextPageLink. There is no cap on the
                // number of pages.
                while (collection.NextPageLink != null)
                {
                    // Uri.Query begins with '?', which is trimmed because GetRange receives a bare
                    // query string, as on the first call, and the log line adds its own '?'.
                    query_string = collection.NextPageLink.Query.TrimStart('?');
                    _context.LogDebugMessage(LogLevel.Trace, "Fetching more items: GET /" + service.Route + "?" + query_string);
                    collection = GetRange<S, T>(service, CompanyFile, query_string, Credentials);
                    _context.LogDebugMessage(LogLevel.Trace, $"Fetch returned {collection.Items.Count()} items");
                    items.AddRange(collection.Items);
                }
            }

            return items;
        }

        /// <summary>
        /// With use_cache set, results come from the named cache and odata_query is applied in
        /// memory. Otherwise the query goes to the server unchanged through FetchItems.
        /// </summary>
        private List<T> QueryItemsWithCaching<S, T>(string cache_name, string odata_query, bool use_cache, bool force_refresh, bool fetch_all_pages) where S : ReadableRangeService<T> where T : class
        {
            if (use_cache)
            {
                // On first use of a name, a cache is created whose RefreshMethod fetches with an
                // empty query and every page. The cache therefore holds the whole collection
                // whichever odata_query first triggered it.
                if (!_cacheManager.Contains(cache_name))
                {
                    _context.LogDebugMessage(LogLevel.Debug, $"Adding cache: {cache_name}");
                    var cache = new MemoryCache<T>
                    {
                        CacheLifetime = TimeSpan.FromMinutes(CACHE_LIFETIME),
                        RefreshMethod = () => FetchItems<S, T>("", true)
                    };

                    _cacheManager.Add(cache_name, cache);
                }
                else if (force_refresh)
                {
                    // force_refresh acts only on a cache that already existed. A cache created in
                    // this same call gets no explicit Refresh here.
                    _context.LogDebugMessage(LogLevel.Trace, $"Refreshing cache: {cache_name}");
                    _cacheManager.Refresh(cache_name);
                }

                _context.LogDebugMessage(LogLevel.Trace, $"Getting cache items: {cache_name}");

                var data = _cacheManager.GetItems<T>(cache_name);

                // A null or empty query, or exactly "$filter=" in any letter case, means no
                // filter, and the cached items are returned as read.
                if(!string.IsNullOrEmpty(odata_query) && !string.Equals(odata_query, "$filter=", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Sanitising removes spaces around commas and collapses runs of spaces outside
                    // string literals before LinqToQuerystring parses the query. For example,
                    // "Code eq 'A'  and  Rate gt 1" becomes "Code eq 'A' and Rate gt 1".
                    string sanitised_filter = SanitiseODataQuery(odata_query);
                    _context.LogDebugMessage(LogLevel.Trace, $"Filtering items: OData query = {sanitised_filter}");
                    // The LinqToQuerystring NuGet package is used to convert the odata query string into a Linq expression to perform a query on the cached OData objects
                    // The inbuilt Linq Filtering returns null value references if a filter is made on a null field (as opposed to returning the comparative evaluation as false)
                    // which can cause exceptions if the filtered data is cached.
                    data = data.AsQueryable().LinqToQuerystring(sanitised_filter, false).ToList();
                }

                return data;
            }
            // Only this path sends odata_query to the server, without sanitising, and honours
            // fetch_all_pages.
            return FetchItems<S, T>(odata_query, fetch_all_pages);
        }

        /// <summary>
        /// Scans the query once and tracks whether the current index is inside a single-quoted
        /// literal. Outside literals it edits spaces. Inside literals it leaves every character
        /// alone. If a quote is never closed, everything after it counts as inside and is left as
        /// it is.
        /// </summary>
        public static string SanitiseODataQuery(string odata_query)
        {
            var filter_string = new StringBuilder(odata_query);

            // For the purpose of removing leading and trailing spaces, we only need to know when the index is within single quotes, which means we do not care about escaped characters
            // Under this (typical) situation we can just count the number of single quotes characters (occurrences). If there are an odd number of single quote characters (occurrences), this means
            // we are currently within single quotes (because otherwise the pair would not be balanced)
            bool within_single_quotes = false;
            // The loop reads Length on every pass because Remove shrinks the builder during the
            // scan.
            for(int i = 0; i < filter_string.Length; i++)
            {
                switch(filter_string[i])
                {
                    // Outside a literal, a quote opens one. Inside, a doubled '' is an escaped
                    // quote: i++ skips the second quote and the literal stays open. A lone quote
                    // closes it. For example, 'it''s' stays one literal.
                    case '\'':
                        if(!within_single_quotes)
                        {
                            within_single_quotes = true;  // if not already within single quotes, flag that we are within quotes
                        }
                        else
                        {
                            int index = i + 1;
                            if(index < filter_string.Length && filter_string[index] == '\'')
                            {
                                i++;
                            }
                            else
                            {
                                within_single_quotes = false;
                            }
                        }
                        break;
                    // Outside a literal, every space after this one is removed, so a run of any
                    // length shrinks to one space. If a comma follows, that last space is removed
                    // as well. For example, "a  ,  b" becomes "a ,  b", then "a,  b", and the
                    // comma case then gives "a,b".
                    case ' ':
                        if(!within_single_quotes)
                        {
                            // Remove all leading and trailing spaces, but be careful not to remove extra internal spaces
                            int j = i + 1;
                            while (j < filter_string.Length && filter_string[j] == ' ')
                            {
                                filter_string.Remove(j, 1);
                            }
                            if(j < filter_string.Length && filter_string[j] == ',')
                            {
                                filter_string.Remove(i, 1);
                                // Stepping back makes the loop's i++ land on the comma that moved
                                // into this index, so its trailing spaces are removed too.
                                i--;  // examine the character that moved into this position
                            }
                        }
                        break;
                    // After a comma outside a literal, every following space is removed, so "x, y"
                    // becomes "x,y".
                    case ',':
                        if(!within_single_quotes)
                        {
                            // remove leading spaces
                            int j = i + 1;
                            while (j < filter_string.Length && filter_string[j] == ' ')
                            {
                                filter_string.Remove(j, 1);
                            }
                        }
                        break;
                }
            }

            return filter_string.ToString();
        }

        public bool ServerAllowsToLowerMethod
        {
            get
            {
                // True only when CompareVersions returns a negative value for the file's
                // ProductVersion against "2015" and the session reports a cloud server. It reads
                // CompanyFile without the null guard.
                return CommonFunctions.CompareVersions(CompanyFile.ProductVersion, "2015") < 0
                    && ApiSession.IsCloudServer;
            }
        }

        #region generic SDK access functions to support proper exception handling

        /// <summary>
        /// Callers here never pass e_tag, so it stays null.
        /// </summary>
        private PagedCollection<TItem> GetRange<TService, TItem>(TService service, CompanyFile company_file, string query_string, ICompanyFileCredentials credentials, string e_tag = null) where TService : ReadableRangeService<TItem> where TItem : class
        {
            // The lambda defers the SDK call so BaseCall can run it again on retry.
            return BaseCall(() => service.GetRange(company_file, query_string, credentials, e_tag));
        }

        private TItem Get<TService, TItem>(TService service, CompanyFile company_file, Guid uid, ICompanyFileCredentials credentials, string e_tag = null) where TService : ReadableService<TItem> where TItem : class
        {
            return BaseCall(() => service.Get(company_file, uid, credentials, e_tag));
        }

        /// <summary>
        /// Returns the location string that the SDK's Insert gives back, which callers parse or
        /// log.
        /// </summary>
        private string Insert<TService, TItem>(TService service, CompanyFile company_file, TItem item, ICompanyFileCredentials credentials) where TService : MutableService<TItem> where TItem : BaseEntity
        {
            return BaseCall(() => service.Insert(company_file, item, credentials));
        }

        /// <summary>
        /// Runs func until it succeeds, until ProcessException throws, or until the retry budget is
        /// spent. Example: an Unauthorized failure sets num_retries to 1, and attempt 1 runs. If
        /// attempt 1 also fails the same way, retry_count becomes 2, the loop ends, and the last
        /// exception is thrown, for two attempts in all.
        /// </summary>
        private TItem BaseCall<TItem>(Func<TItem> func) where TItem : class
        {
            // currently, we do nothing other than retry on timeout or disconnect
            // made generic to allow returning the result for file/web gets.
            var retry_count = 0;
            var num_retries = 0;
            Exception last_exception = null;
            do
            {
                try
                {
                    if (retry_count > 0)
                    {
                        _context.LogDebugMessage(LogLevel.Trace, $"Retry {retry_count} of {num_retries}");
                    }

                    return func();
                }
                catch (Exception ex)
                {
                    last_exception = ex;
                    // Every failed attempt is logged as a warning, including ones that
                    // ProcessException then rethrows.
                    _context.LogException(LogLevel.Warning, ex);
                    // ProcessException either throws, which leaves BaseCall at once with no
                    // further attempts, or returns the number of retries this error allows.
                    var requested_retry_count = ProcessException(ex, retry_count);
                    // The budget only grows. A rate limit (3) followed by a gateway timeout (1)
                    // keeps 3.
                    if (num_retries < requested_retry_count)
                    {
                        // only increase retry count.
                        num_retries = requested_retry_count;
                        _context.LogDebugMessage(LogLevel.Trace, $"Setting Retry Count = {num_retries}");
                    }
                }
                retry_count++;
            } while (retry_count <= num_retries);
            // Reached only when every allowed attempt failed. It rethrows the last failure.
            throw last_exception;
        }

        /// <summary>
        /// Decides retry rules by HTTP status of an ApiCommunicationException. Any other exception
        /// type is rethrown, so it is never retried.
        /// </summary>
        private int ProcessException(Exception ex, int retry_count)
        {
            var acex = ex as ApiCommunicationException;
            if (acex != null)
            {
                switch (acex.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        // not sure if this is recoverable yet.
                        ApiSession.Invalidate();
                        ApiSession.ClearCaches();
                        return 1;
                    case HttpStatusCode.Forbidden:
                        // Client has violated usage in some manner.
                        // Check for rate limitations
                        var first_error = acex.Errors.FirstOrDefault();
                        // Only the first error's Name is checked. An empty Errors list yields a
                        // null name, which falls to the default case and is rethrown.
                        switch (first_error?.Name)
                        {
                            // A rate limit sleeps (1 << retry_count) seconds and allows three
                            // retries, blocking the calling thread. Attempts 0 to 3 sleep 1, 2, 4
                            // and 8 seconds, 15 seconds in all, before BaseCall gives up and
                            // throws.
                            case "RateLimitError":
                                if (retry_count > 3)
                                {
                                    throw acex;
                                }
                                break;
                            default:
                                throw acex;
                        }
                        // exponential back off
                        Thread.Sleep((1 << retry_count) * 1000);
                        return 3;
                    // A gateway timeout allows one retry with no delay.
                    case HttpStatusCode.GatewayTimeout:
                        return 1;

                    // Every other status, including 500 and other 4xx codes, is rethrown at once,
                    // so it gets a single attempt.
                    default:
                        throw acex;
                }
            }
            else
            {
                // Non-SDK exceptions, such as errors raised while building the request, are passed
                // straight up without retry.
                throw ex;
            }
        }
        #endregion
    }
}
