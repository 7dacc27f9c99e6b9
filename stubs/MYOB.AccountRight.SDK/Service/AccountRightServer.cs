// Stand-in for an AccountRight server (cloud or on-premise): company files with their users and records, served in-process from a JSON data file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using LinqToQuerystring;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Contracts.Version2.TimeBilling;
using MYOB.AccountRight.SDK.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace MYOB.AccountRight.SDK.Service
{
	/// <summary>
	/// The AccountRight server behind the services. Call Load before a connector starts. Every API base URL is
	/// served from the loaded data; the cloud URL also needs a bearer token that has not expired.
	/// Refusals reach the caller as ApiCommunicationException:
	/// 400 a query that does not parse, or an insert whose links name no record (or a header account);
	/// 401 wrong company-file credentials, or a missing or expired bearer token on the cloud URL;
	/// 403 RateLimitError past RequestsPerSecond, AccessDenied for a user whom the file denies;
	/// 404 an unknown company file or record; 500 a payment from a header account; 504 an offline company file.
	/// </summary>
	public static class AccountRightServer
	{
		public const string CLOUD_URL = "https://api.myob.com/accountright";
		public const string DATA_FILE_NAME = "AccountRightData.json";
		public const int MAX_PAGE_SIZE = 1000;

		private static readonly object _sync = new object();
		private static readonly Queue<DateTime> _recent_requests = new Queue<DateTime>();
		private static readonly JsonSerializer _json = JsonSerializer.Create(new JsonSerializerSettings
		{
			Converters = { new StringEnumConverter() },
			NullValueHandling = NullValueHandling.Ignore
		});
		private static ServerData _data;
		private static int _page_size = 400;

		/// <summary>
		/// Loads the company files from a data file (by default the one shipped beside this assembly), replacing
		/// whatever was loaded or inserted before, and takes PageSize and RequestsPerSecond from it.
		/// </summary>
		public static void Load(string data_file_path = null)
		{
			data_file_path = data_file_path ?? Path.Combine(Path.GetDirectoryName(typeof(AccountRightServer).Assembly.Location), DATA_FILE_NAME);
			var data = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(data_file_path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
			foreach (var file in data.CompanyFiles)
			{
				foreach (var route in file.Records)
				{
					if (route.Value.Any(record => record.Value<string>("UID") == null))
						throw new InvalidDataException($"{data_file_path}: a record under {route.Key} in '{file.Name}' has no UID");
				}
			}

			lock (_sync)
			{
				_data = data;
				PageSize = data.PageSize;
				RequestsPerSecond = data.RequestsPerSecond;
				_recent_requests.Clear();
			}
		}

		/// <summary>
		/// The records in one GetRange answer when the query gives no $top; NextPageLink asks for the rest.
		/// </summary>
		public static int PageSize
		{
			get { return _page_size; }
			set
			{
				if (value < 1)
					throw new ArgumentOutOfRangeException(nameof(PageSize), "A page holds at least one record");
				_page_size = value;
			}
		}

		/// <summary>
		/// Requests allowed in any one second; more are refused with 403 RateLimitError. Zero or less: no limit.
		/// </summary>
		public static int RequestsPerSecond { get; set; }

		/// <summary>
		/// An offline company file answers every request with 504 until it is back online.
		/// </summary>
		public static void SetOffline(Guid company_file_id, bool offline)
		{
			lock (_sync)
			{
				var file = RequireData().CompanyFiles.FirstOrDefault(f => f.Id == company_file_id);
				if (file == null)
					throw new ArgumentException($"No company file has the id {company_file_id}", nameof(company_file_id));
				file.Offline = offline;
			}
		}

		internal static CompanyFile[] GetCompanyFiles(ServiceBase service)
		{
			var request = new Request(service, "GET", null, "");
			lock (_sync)
			{
				Admit(request);
				return _data.CompanyFiles.Select(file => new CompanyFile
				{
					Id = file.Id,
					Name = file.Name,
					ProductVersion = file.ProductVersion,
					LibraryPath = file.LibraryPath,
					Uri = new Uri(request.FileUrl(file))
				}).ToArray();
			}
		}

		internal static VersionInfo GetVersionInfo(ServiceBase service)
		{
			var request = new Request(service, "GET", null, "Info");
			lock (_sync)
			{
				Admit(request);
				return new VersionInfo();
			}
		}

		internal static CurrentUser GetCurrentUser(ServiceBase service, CompanyFile company_file, ICompanyFileCredentials credentials)
		{
			var request = new Request(service, "GET", company_file, "CurrentUser");
			lock (_sync)
			{
				Admit(request);
				OpenFile(request, company_file, credentials);
				return new CurrentUser();
			}
		}

		/// <summary>
		/// Filters and orders the route's records with the query, then answers one page of $top records (PageSize
		/// without it, MAX_PAGE_SIZE at most), with the count of all matches and, while more remain, a NextPageLink.
		/// </summary>
		internal static PagedCollection<T> GetRange<T>(ServiceBase service, CompanyFile company_file, string route, string query_string, ICompanyFileCredentials credentials) where T : class
		{
			var request = new Request(service, "GET", company_file, route + (string.IsNullOrEmpty(query_string) ? "" : "?" + query_string));
			lock (_sync)
			{
				Admit(request);
				var file = OpenFile(request, company_file, credentials);

				var options = SplitQuery(query_string ?? "").ToList();
				int skip = ReadCount(request, options, "$skip") ?? 0;
				int? top = ReadCount(request, options, "$top");
				var filter_and_order = options.Where(option => option.Key != "$skip" && option.Key != "$top").ToList();

				List<T> matches;
				try
				{
					matches = Records(file, route).Select(record => record.ToObject<T>(_json)).AsQueryable()
						.LinqToQuerystring(string.Join("&", filter_and_order.Select(option => option.Key + "=" + option.Value))).ToList();
				}
				catch (Exception ex) when (ex is FormatException || ex is NotSupportedException || ex is InvalidOperationException)
				{
					throw Fail(request, HttpStatusCode.BadRequest, "InvalidQuery", ex.Message, query_string);
				}

				// $top sets the size of the page (PageSize without it); NextPageLink asks for the next one.
				int take = Math.Min(top ?? PageSize, MAX_PAGE_SIZE);
				var page = matches.Skip(skip).Take(take).ToArray();

				Uri next_page_link = null;
				if (skip + take < matches.Count)
				{
					var next = filter_and_order.Select(option => option.Key + "=" + Uri.EscapeDataString(option.Value)).ToList();
					next.Add("$top=" + take);
					next.Add("$skip=" + (skip + take));
					next_page_link = new Uri(request.FileUrl(file) + "/" + route + "?" + string.Join("&", next));
				}

				return new PagedCollection<T> { Items = page, Count = matches.Count, NextPageLink = next_page_link };
			}
		}

		internal static T Get<T>(ServiceBase service, CompanyFile company_file, string route, Guid uid, ICompanyFileCredentials credentials) where T : class
		{
			var request = new Request(service, "GET", company_file, route + "/" + uid);
			lock (_sync)
			{
				Admit(request);
				var file = OpenFile(request, company_file, credentials);
				var record = FindRecord(file, new[] { route }, uid);
				if (record == null)
					throw Fail(request, HttpStatusCode.NotFound, "NotFound", $"There is no {route} with UID {uid}", null);
				return record.ToObject<T>(_json);
			}
		}

		/// <summary>
		/// Stores the record under the route once every link names a record of the file, and answers its URI,
		/// whose last segment is its UID (a new one when it came without). A record without a Number is numbered.
		/// </summary>
		internal static string Insert<T>(ServiceBase service, CompanyFile company_file, string route, T entity, ICompanyFileCredentials credentials) where T : BaseEntity
		{
			var request = new Request(service, "POST", company_file, route);
			lock (_sync)
			{
				Admit(request);
				var file = OpenFile(request, company_file, credentials);
				if (entity == null)
					throw Fail(request, HttpStatusCode.BadRequest, "ValidationError", "The request holds no record", null);

				CheckLinks(request, file, route, entity, "");

				var record = JObject.FromObject(entity, _json);
				var uid = entity.UID == Guid.Empty ? Guid.NewGuid() : entity.UID;
				record["UID"] = uid.ToString();
				// The layout is the route's: what is posted to Purchase/Bill/Item is an Item bill (BillType).
				var segments = route.Split('/');
				if (segments.Length == 3)
					record[segments[1] + "Type"] = segments[2];
				if (entity.GetType().GetProperty("Number")?.PropertyType == typeof(string) && string.IsNullOrEmpty(record.Value<string>("Number")))
					record["Number"] = NextNumber(file, route);
				if (FindRecord(file, new[] { "" }, uid) != null)
					throw Fail(request, HttpStatusCode.BadRequest, "ValidationError", $"A record with UID {uid} already exists", "UID");

				if (!file.Records.TryGetValue(route, out var records))
					file.Records[route] = records = new List<JObject>();
				records.Add(record);
				return request.FileUrl(file) + "/" + route + "/" + uid;
			}
		}

		/// <summary>
		/// A sale or purchase sent without a number gets the next one of its kind (Purchase/Bill, Sale/Invoice…):
		/// the highest numeric Number there plus one, in eight digits.
		/// </summary>
		private static string NextNumber(FileData file, string route)
		{
			var kind = string.Join("/", route.Split('/').Take(2));
			var last = Records(file, kind).Select(record => long.TryParse(record.Value<string>("Number"), out long number) ? number : 0).DefaultIfEmpty(0).Max();
			return (last + 1).ToString("D8");
		}

		private static ServerData RequireData()
		{
			return _data ?? throw new InvalidOperationException("No AccountRight data is loaded: call AccountRightServer.Load before starting a connector");
		}

		/// <summary>
		/// Counts the request against the rate limit, then checks the bearer token on the cloud URL.
		/// </summary>
		private static void Admit(Request request)
		{
			RequireData();

			var now = DateTime.UtcNow;
			while (_recent_requests.Count > 0 && (now - _recent_requests.Peek()).TotalSeconds >= 1)
				_recent_requests.Dequeue();
			if (RequestsPerSecond > 0 && _recent_requests.Count >= RequestsPerSecond)
				throw Fail(request, HttpStatusCode.Forbidden, "RateLimitError", $"More than {RequestsPerSecond} requests in one second", null);
			_recent_requests.Enqueue(now);

			if (!request.IsCloud)
				return;
			var token = request.Token;
			if (string.IsNullOrEmpty(token?.AccessToken))
				throw Fail(request, HttpStatusCode.Unauthorized, "BearerTokenMissing", "The cloud API needs a bearer token", null);
			if (token.ReceivedTime.AddSeconds(token.ExpiresIn) <= DateTime.Now)
				throw Fail(request, HttpStatusCode.Unauthorized, "BearerTokenExpired", "The bearer token has expired", null);
		}

		/// <summary>
		/// The company file the request names, once it is online and the credentials name one of its users whom
		/// it lets in.
		/// </summary>
		private static FileData OpenFile(Request request, CompanyFile company_file, ICompanyFileCredentials credentials)
		{
			if (company_file == null)
				throw new ArgumentNullException(nameof(company_file));
			var file = _data.CompanyFiles.FirstOrDefault(f => f.Id == company_file.Id);
			if (file == null)
				throw Fail(request, HttpStatusCode.NotFound, "CompanyFileNotFound", $"There is no company file with the id {company_file.Id}", null);
			if (file.Offline)
				throw Fail(request, HttpStatusCode.GatewayTimeout, "CompanyFileOffline", $"The company file '{file.Name}' did not answer in time", null);

			var user = file.Users.FirstOrDefault(u => string.Equals(u.Username, credentials?.Username, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(u.Password ?? "", credentials?.Password ?? "", StringComparison.Ordinal));
			if (user == null)
				throw Fail(request, HttpStatusCode.Unauthorized, "InvalidCredentials", $"The user name or password for '{file.Name}' is wrong", null);
			if (user.AccessDenied)
				throw Fail(request, HttpStatusCode.Forbidden, "AccessDenied", $"The user '{user.Username}' has no access to '{file.Name}'", null);
			return file;
		}

		/// <summary>
		/// The records under the route, with every layout under it (Purchase/Bill takes in Purchase/Bill/Item…).
		/// </summary>
		private static IEnumerable<JObject> Records(FileData file, string route)
		{
			return file.Records.Where(pair => route.Length == 0 || pair.Key == route || pair.Key.StartsWith(route + "/")).SelectMany(pair => pair.Value);
		}

		private static JObject FindRecord(FileData file, string[] routes, Guid uid)
		{
			return routes.SelectMany(route => Records(file, route)).FirstOrDefault(record => Guid.TryParse(record.Value<string>("UID"), out var record_uid) && record_uid == uid);
		}

		private static readonly Dictionary<Type, string[]> _link_routes = new Dictionary<Type, string[]>
		{
			{ typeof(AccountLink), new[] { "GeneralLedger/Account" } },
			{ typeof(CategoryLink), new[] { "GeneralLedger/Category" } },
			{ typeof(CurrencyLink), new[] { "GeneralLedger/Currency" } },
			{ typeof(JobLink), new[] { "GeneralLedger/Job" } },
			{ typeof(TaxCodeLink), new[] { "GeneralLedger/TaxCode" } },
			{ typeof(ItemLink), new[] { "Inventory/Item" } },
			{ typeof(ActivityLink), new[] { "TimeBilling/Activity" } },
			{ typeof(CardLink), new[] { "Contact" } },
			{ typeof(CustomerLink), new[] { "Contact/Customer" } },
			{ typeof(SupplierLink), new[] { "Contact/Supplier" } },
			{ typeof(PurchaseLink), new[] { "Purchase/Bill", "Purchase/Order" } },
			{ typeof(PurchaseOrderLink), new[] { "Purchase/Order" } },
			{ typeof(SaleOrderLink), new[] { "Sale/Order" } }
		};

		/// <summary>
		/// Walks the record (lines too) and refuses it at the first link that names no record of the file, or
		/// names a header account.
		/// </summary>
		private static void CheckLinks(Request request, FileData file, string route, object value, string path)
		{
			if (value == null || value is string || value.GetType().IsValueType)
				return;

			if (value is BaseLink link)
			{
				var routes = _link_routes[link.GetType()];
				var record = FindRecord(file, routes, link.UID);
				if (record == null)
					throw Fail(request, HttpStatusCode.BadRequest, "ValidationError", $"There is no {string.Join(" or ", routes)} with UID {link.UID}", path);
				if (link is AccountLink && record.Value<bool?>("IsHeader") == true)
				{
					// Payments from a header account fail with no detail, as the connector notes of the real service.
					if (route == "Purchase/SupplierPayment" || route == "Sale/CustomerPayment")
						throw new ApiCommunicationException($"{request.Text}: 500 InternalServerError", HttpStatusCode.InternalServerError, new List<Error>(), request.Text + ": 500 InternalServerError");
					throw Fail(request, HttpStatusCode.BadRequest, "ValidationError", $"{record.Value<string>("DisplayID")} {record.Value<string>("Name")} is a header account", path);
				}
				return;
			}

			if (value is CustomerPaymentLine payment_line && FindRecord(file, new[] { "Sale/Invoice" }, payment_line.UID) == null)
				throw Fail(request, HttpStatusCode.BadRequest, "ValidationError", $"There is no Sale/Invoice with UID {payment_line.UID}", path + ".UID");

			if (value is IEnumerable items)
			{
				int index = 0;
				foreach (var item in items)
					CheckLinks(request, file, route, item, $"{path}[{index++}]");
				return;
			}

			if (value.GetType().Assembly != typeof(BaseEntity).Assembly)
				return;
			foreach (var property in value.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
				CheckLinks(request, file, route, property.GetValue(value, null), path.Length == 0 ? property.Name : path + "." + property.Name);
		}

		/// <summary>
		/// Splits a query on '&' outside quoted literals and decodes each option, so the escaped query of a
		/// NextPageLink reads the same as the plain one it came from.
		/// </summary>
		private static IEnumerable<KeyValuePair<string, string>> SplitQuery(string query_string)
		{
			bool in_quotes = false;
			int start = 0;
			query_string = query_string.TrimStart('?');
			for (int i = 0; i <= query_string.Length; i++)
			{
				if (i < query_string.Length && query_string[i] == '\'')
				{
					in_quotes = !in_quotes;
				}
				else if (i == query_string.Length || (query_string[i] == '&' && !in_quotes))
				{
					var part = Uri.UnescapeDataString(query_string.Substring(start, i - start));
					int equals = part.IndexOf('=');
					if (part.Trim().Length > 0)
						yield return new KeyValuePair<string, string>((equals < 0 ? part : part.Substring(0, equals)).Trim(), equals < 0 ? "" : part.Substring(equals + 1));
					start = i + 1;
				}
			}
		}

		private static int? ReadCount(Request request, List<KeyValuePair<string, string>> options, string name)
		{
			var option = options.LastOrDefault(o => o.Key == name);
			if (option.Key == null)
				return null;
			if (!int.TryParse(option.Value.Trim(), out int count) || count < 0)
				throw Fail(request, HttpStatusCode.BadRequest, "InvalidQuery", $"{name} needs a whole number of zero or more, not '{option.Value}'", name);
			return count;
		}

		private static ApiCommunicationException Fail(Request request, HttpStatusCode status, string name, string message, string details)
		{
			string information = $"{request.Text}: {(int)status} {status}";
			var error = new Error { Name = name, Message = message, AdditionalDetails = details, ErrorCode = (int)status };
			return new ApiCommunicationException($"Encountered a communication error ({(int)status} - {status}) with {request.Text}", status, new List<Error> { error }, information);
		}

		/// <summary>
		/// What one service call sends: method, path, base URL and, when the configuration is authenticated,
		/// the OAuth tokens (read once, before the server lock, as the key service may fetch them).
		/// </summary>
		private sealed class Request
		{
			public Request(ServiceBase service, string method, CompanyFile company_file, string path)
			{
				BaseUrl = (service.Configuration.ApiBaseUrl ?? "").TrimEnd('/');
				if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var base_uri) || (base_uri.Scheme != Uri.UriSchemeHttp && base_uri.Scheme != Uri.UriSchemeHttps))
					throw new ArgumentException($"The API base URL '{service.Configuration.ApiBaseUrl}' is not an absolute http(s) URL");
				IsCloud = string.Equals(BaseUrl, CLOUD_URL, StringComparison.OrdinalIgnoreCase);
				Text = $"{method} {BaseUrl}/{(company_file == null ? "" : company_file.Id + "/")}{path}";
				if (service.Configuration.IsAuthenticated && service.KeyService != null)
					Token = service.KeyService.OAuthResponse;
			}

			public string BaseUrl { get; }
			public bool IsCloud { get; }
			public string Text { get; }
			public OAuthTokens Token { get; }

			public string FileUrl(FileData file)
			{
				return BaseUrl + "/" + file.Id;
			}
		}

		private sealed class ServerData
		{
			public int PageSize { get; set; } = 400;
			public int RequestsPerSecond { get; set; }
			public List<FileData> CompanyFiles { get; set; } = new List<FileData>();
		}

		private sealed class FileData
		{
			public Guid Id { get; set; }
			public string Name { get; set; }
			public string ProductVersion { get; set; }
			public string LibraryPath { get; set; }
			public bool Offline { get; set; }
			public List<UserData> Users { get; set; } = new List<UserData>();
			public Dictionary<string, List<JObject>> Records { get; set; } = new Dictionary<string, List<JObject>>();
		}

		private sealed class UserData
		{
			public string Username { get; set; }
			public string Password { get; set; }
			public bool AccessDenied { get; set; }
		}
	}
}
