// Stand-in for the MYOB AccountRight API SDK: company file, OAuth tokens, version, and the Version2 base contracts.
using System;
using System.Collections.Generic;

namespace MYOB.AccountRight.SDK.Contracts
{
	public class CompanyFile
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public string ProductVersion { get; set; }
		public string LibraryPath { get; set; }
		public Uri Uri { get; set; }
	}

	public class OAuthTokens
	{
		public string TokenType { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
		public int ExpiresIn { get; set; }
		public DateTime ReceivedTime { get; set; }
		public string Scope { get; set; }
	}

	/// <summary>
	/// The answer of VersionInfoService; src reads none of its members.
	/// </summary>
	public class VersionInfo
	{
	}
}

namespace MYOB.AccountRight.SDK.Contracts.Version2
{
	public abstract class BaseEntity
	{
		public Guid UID { get; set; }
	}

	/// <summary>
	/// One page of a GetRange answer: the items, the count of all matches and, while more remain, the link
	/// whose query asks for the next page.
	/// </summary>
	public class PagedCollection<T>
	{
		public IEnumerable<T> Items { get; set; }
		public long? Count { get; set; }
		public Uri NextPageLink { get; set; }
	}

	/// <summary>
	/// The answer of CurrentUserService; src reads none of its members.
	/// </summary>
	public class CurrentUser
	{
	}

	public class Terms
	{
		public TermsPaymentType PaymentIsDue { get; set; }
		public int BalanceDueDate { get; set; }
		public int DiscountDate { get; set; }
		public double DiscountForEarlyPayment { get; set; }
		public decimal? Discount { get; set; }
		public DateTime? DiscountExpiryDate { get; set; }
		public DateTime? DueDate { get; set; }
	}

	/// <summary>
	/// Users type these names into upload fields, so every kind of terms is listed.
	/// </summary>
	public enum TermsPaymentType
	{
		CashOnDelivery,
		Prepaid,
		InAGivenNumberOfDays,
		OnADayOfTheMonth,
		NumberOfDaysAfterEOM,
		DayOfMonthAfterEOM
	}
}

namespace MYOB.AccountRight.SDK.Contracts.Version2.Setting
{
	/// <summary>
	/// Holds the namespace that Shared/Upload/SalesInvoiceUploadProviderBase.cs imports; src uses nothing in it.
	/// </summary>
	public static class SettingNamespace
	{
	}
}
