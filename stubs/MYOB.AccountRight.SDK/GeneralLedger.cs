// Stand-in for the MYOB AccountRight API SDK: general ledger contracts (accounts, categories, currencies, jobs, tax codes) and BaseLink.
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;

namespace MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger
{
	/// <summary>
	/// A reference to another record by its UID. It sits here, not in Version2, because
	/// Library/Extensions/PurchaseBillExtensions.cs names it while importing only the entity namespaces.
	/// </summary>
	public abstract class BaseLink
	{
		public System.Guid UID { get; set; }
	}

	public class Account : BaseEntity
	{
		public string Name { get; set; }
		public string DisplayID { get; set; }
		public int Number { get; set; }
		public int Level { get; set; }
		public bool IsHeader { get; set; }
		public string Description { get; set; }
		public TaxCodeLink TaxCode { get; set; }
	}

	public class AccountLink : BaseLink
	{
	}

	public class Category : BaseEntity
	{
		public string Name { get; set; }
		public string DisplayID { get; set; }
		public string Description { get; set; }
		public bool IsActive { get; set; }
	}

	public class CategoryLink : BaseLink
	{
	}

	public class Currency : BaseEntity
	{
		public string Code { get; set; }
	}

	public class CurrencyLink : BaseLink
	{
	}

	public class Job : BaseEntity
	{
		public string Name { get; set; }
		public string Number { get; set; }
		public bool? IsHeader { get; set; }
		public JobLink ParentJob { get; set; }
		public CardLink Contact { get; set; }
		public string Description { get; set; }
	}

	public class JobLink : BaseLink
	{
	}

	public class TaxCode : BaseEntity
	{
		public string Code { get; set; }
		public string Name { get; set; }
	}

	public class TaxCodeLink : BaseLink
	{
		public string Code { get; set; }
	}
}
