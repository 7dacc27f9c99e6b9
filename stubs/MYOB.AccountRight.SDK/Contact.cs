// Stand-in for the MYOB AccountRight API SDK: contact cards, inventory items and time-billing activities with their links.
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;

namespace MYOB.AccountRight.SDK.Contracts.Version2.Contact
{
	public class Customer : BaseEntity
	{
		public string Name { get; set; }
		public string DisplayID { get; set; }
	}

	public class Employee : BaseEntity
	{
		public string Name { get; set; }
		public string DisplayID { get; set; }
	}

	public class Supplier : BaseEntity
	{
		public string Name { get; set; }
		public string DisplayID { get; set; }
		public SupplierBuyingDetails BuyingDetails { get; set; }
	}

	public class SupplierBuyingDetails
	{
		public string ABN { get; set; }
	}

	/// <summary>
	/// A link to any card. Its text is the card's name, which is what the job search grid shows.
	/// </summary>
	public class CardLink : BaseLink
	{
		public string Name { get; set; }

		public override string ToString()
		{
			return Name;
		}
	}

	public class CustomerLink : CardLink
	{
	}

	public class SupplierLink : CardLink
	{
	}
}

namespace MYOB.AccountRight.SDK.Contracts.Version2.Inventory
{
	public class Item : BaseEntity
	{
		public string Name { get; set; }
		public string Number { get; set; }
	}

	public class ItemLink : BaseLink
	{
	}
}

namespace MYOB.AccountRight.SDK.Contracts.Version2.TimeBilling
{
	public class Activity : BaseEntity
	{
		public string Name { get; set; }
		public string DisplayID { get; set; }
		public string Description { get; set; }
	}

	public class ActivityLink : BaseLink
	{
	}
}
