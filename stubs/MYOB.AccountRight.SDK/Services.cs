// Stand-in for the MYOB AccountRight API SDK: the services; the in-process AccountRight server stand-in answers them.
using System;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Service;

namespace MYOB.AccountRight.SDK.Services
{
	/// <summary>
	/// Every service is made with (configuration, web factory, key service); the web factory is not used and may be
	/// null, and so may the key service where no bearer token is sent.
	/// </summary>
	public abstract class ServiceBase
	{
		/// <summary>
		/// In the SDK the web factory builds the HTTP requests (a default one when null is passed),
		/// while in this stub no call leaves the process and AccountRightServer answers each one.
		/// </summary>
		protected ServiceBase(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
		{
			Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
			KeyService = key_service;
		}

		internal ApiConfiguration Configuration { get; }
		internal IOAuthKeyService KeyService { get; }
	}

	/// <summary>
	/// Lists the records under Route (a route such as Purchase/Bill takes in every layout under it). The eTag is
	/// not used.
	/// </summary>
	public abstract class ReadableRangeService<T> : ServiceBase where T : class
	{
		protected ReadableRangeService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public abstract string Route { get; }

		public PagedCollection<T> GetRange(CompanyFile company_file, string query_string, ICompanyFileCredentials credentials, string e_tag = null)
		{
			// The SDK sends this as an HTTP GET to the configuration's base URL, while this stub
			// filters the records loaded by AccountRightServer.Load with the query and pages them
			// itself.
			return AccountRightServer.GetRange<T>(this, company_file, Route, query_string, credentials);
		}
	}

	public abstract class ReadableService<T> : ReadableRangeService<T> where T : class
	{
		protected ReadableService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public T Get(CompanyFile company_file, Guid uid, ICompanyFileCredentials credentials, string e_tag = null)
		{
			return AccountRightServer.Get<T>(this, company_file, Route, uid, credentials);
		}
	}

	/// <summary>
	/// Insert returns the URI of the new record; its last segment is the record's UID.
	/// </summary>
	public abstract class MutableService<T> : ReadableService<T> where T : BaseEntity
	{
		protected MutableService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		/// <summary>
		/// The SDK's MutableService also updates and deletes records and offers async forms, while
		/// this stub only inserts, and the record lives in memory until the next
		/// AccountRightServer.Load replaces it.
		/// </summary>
		public string Insert(CompanyFile company_file, T entity, ICompanyFileCredentials credentials)
		{
			return AccountRightServer.Insert(this, company_file, Route, entity, credentials);
		}
	}

	public class CompanyFileService : ServiceBase
	{
		public CompanyFileService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public CompanyFile[] GetRange()
		{
			// The SDK asks the server at the base URL for its company files, while this stub lists
			// those of the loaded data file, each Uri made from the configuration's base URL and
			// the file's id.
			return AccountRightServer.GetCompanyFiles(this);
		}
	}

	public class CurrentUserService : ServiceBase
	{
		public CurrentUserService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public CurrentUser Get(CompanyFile company_file, ICompanyFileCredentials credentials)
		{
			return AccountRightServer.GetCurrentUser(this, company_file, credentials);
		}
	}

	public class VersionInfoService : ServiceBase
	{
		public VersionInfoService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public VersionInfo Get(ICompanyFileCredentials credentials)
		{
			return AccountRightServer.GetVersionInfo(this);
		}
	}
}

namespace MYOB.AccountRight.SDK.Services.Banking
{
	using MYOB.AccountRight.SDK.Contracts.Version2.Banking;

	public class ReceiveMoneyTxnService : MutableService<ReceiveMoneyTxn>
	{
		public ReceiveMoneyTxnService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Banking/ReceiveMoneyTxn";
	}

	public class SpendMoneyTxnService : MutableService<SpendMoneyTxn>
	{
		public SpendMoneyTxnService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Banking/SpendMoneyTxn";
	}
}

namespace MYOB.AccountRight.SDK.Services.Contact
{
	using MYOB.AccountRight.SDK.Contracts.Version2.Contact;

	public class CustomerService : ReadableRangeService<Customer>
	{
		public CustomerService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Contact/Customer";
	}

	public class EmployeeService : ReadableRangeService<Employee>
	{
		public EmployeeService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Contact/Employee";
	}

	public class SupplierService : ReadableRangeService<Supplier>
	{
		public SupplierService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Contact/Supplier";
	}
}

namespace MYOB.AccountRight.SDK.Services.GeneralLedger
{
	using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;

	public class AccountService : ReadableRangeService<Account>
	{
		public AccountService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "GeneralLedger/Account";
	}

	public class CategoryService : ReadableRangeService<Category>
	{
		public CategoryService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "GeneralLedger/Category";
	}

	public class CurrencyService : ReadableRangeService<Currency>
	{
		public CurrencyService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "GeneralLedger/Currency";
	}

	public class JobService : ReadableRangeService<Job>
	{
		public JobService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "GeneralLedger/Job";
	}

	public class TaxCodeService : ReadableRangeService<TaxCode>
	{
		public TaxCodeService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "GeneralLedger/TaxCode";
	}
}

namespace MYOB.AccountRight.SDK.Services.Inventory
{
	using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;

	public class ItemService : ReadableRangeService<Item>
	{
		public ItemService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Inventory/Item";
	}
}

namespace MYOB.AccountRight.SDK.Services.Purchase
{
	using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;

	public class BillService : ReadableService<Bill>
	{
		public BillService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/Bill";
	}

	public class ItemBillService : MutableService<ItemBill>
	{
		public ItemBillService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/Bill/Item";
	}

	public class MiscellaneousBillService : MutableService<MiscellaneousBill>
	{
		public MiscellaneousBillService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/Bill/Miscellaneous";
	}

	public class ProfessionalBillService : MutableService<ProfessionalBill>
	{
		public ProfessionalBillService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/Bill/Professional";
	}

	public class ServiceBillService : MutableService<ServiceBill>
	{
		public ServiceBillService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/Bill/Service";
	}

	public class PurchaseOrderService : ReadableRangeService<PurchaseOrder>
	{
		public PurchaseOrderService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/Order";
	}

	public class ItemPurchaseOrderService : ReadableService<ItemPurchaseOrder>
	{
		public ItemPurchaseOrderService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/Order/Item";
	}

	public class MiscellaneousPurchaseOrderService : ReadableService<MiscellaneousPurchaseOrder>
	{
		public MiscellaneousPurchaseOrderService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/Order/Miscellaneous";
	}

	public class ProfessionalPurchaseOrderService : ReadableService<ProfessionalPurchaseOrder>
	{
		public ProfessionalPurchaseOrderService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/Order/Professional";
	}

	public class ServicePurchaseOrderService : ReadableService<ServicePurchaseOrder>
	{
		public ServicePurchaseOrderService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/Order/Service";
	}

	public class SupplierPaymentService : MutableService<SupplierPayment>
	{
		public SupplierPaymentService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Purchase/SupplierPayment";
	}
}

namespace MYOB.AccountRight.SDK.Services.Sale
{
	using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

	public class InvoiceService : ReadableService<Invoice>
	{
		public InvoiceService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Sale/Invoice";
	}

	public class ItemInvoiceService : MutableService<ItemInvoice>
	{
		public ItemInvoiceService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Sale/Invoice/Item";
	}

	public class MiscellaneousInvoiceService : MutableService<MiscellaneousInvoice>
	{
		public MiscellaneousInvoiceService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Sale/Invoice/Miscellaneous";
	}

	public class ProfessionalInvoiceService : MutableService<ProfessionalInvoice>
	{
		public ProfessionalInvoiceService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Sale/Invoice/Professional";
	}

	public class ServiceInvoiceService : MutableService<ServiceInvoice>
	{
		public ServiceInvoiceService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Sale/Invoice/Service";
	}

	public class TimeBillingInvoiceService : MutableService<TimeBillingInvoice>
	{
		public TimeBillingInvoiceService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Sale/Invoice/TimeBilling";
	}

	public class OrderService : ReadableRangeService<Order>
	{
		public OrderService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Sale/Order";
	}

	public class CustomerPaymentService : MutableService<CustomerPayment>
	{
		public CustomerPaymentService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "Sale/CustomerPayment";
	}
}

namespace MYOB.AccountRight.SDK.Services.TimeBilling
{
	using MYOB.AccountRight.SDK.Contracts.Version2.TimeBilling;

	public class ActivityService : ReadableRangeService<Activity>
	{
		public ActivityService(ApiConfiguration configuration, object web_factory, IOAuthKeyService key_service)
			: base(configuration, web_factory, key_service)
		{
		}

		public override string Route => "TimeBilling/Activity";
	}
}
