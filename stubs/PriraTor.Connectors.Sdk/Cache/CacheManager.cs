// Stand-in for the host SDK (PriraTor.Connectors.Sdk): named in-memory caches filled by a refresh method.
using System;
using System.Collections.Generic;

namespace PriraTor.Connectors.Sdk.Cache
{
	/// <summary>
	/// Holds named caches; GetItems hands out a copy of a cache's items.
	/// </summary>
	public class CacheManager
	{
		private readonly Dictionary<string, ICacheEntry> _caches = new Dictionary<string, ICacheEntry>();

		public bool Contains(string name)
		{
			lock (_caches)
			{
				return _caches.ContainsKey(name);
			}
		}

		public void Add<T>(string name, MemoryCache<T> cache)
		{
			lock (_caches)
			{
				_caches.Add(name, cache ?? throw new ArgumentNullException(nameof(cache)));
			}
		}

		/// <summary>
		/// Reloads the named cache from its refresh method now.
		/// </summary>
		public void Refresh(string name)
		{
			Find(name).Refresh();
		}

		public List<T> GetItems<T>(string name)
		{
			if (Find(name) is MemoryCache<T> cache)
			{
				return cache.GetItems();
			}

			throw new InvalidCastException($"Cache '{name}' does not hold {typeof(T).Name} items");
		}

		private ICacheEntry Find(string name)
		{
			lock (_caches)
			{
				if (_caches.TryGetValue(name, out ICacheEntry cache))
				{
					return cache;
				}
			}

			throw new KeyNotFoundException($"No cache named '{name}'");
		}
	}

	internal interface ICacheEntry
	{
		void Refresh();
	}

	/// <summary>
	/// Items come from RefreshMethod on first use, and again once CacheLifetime has passed since the
	/// last load, or on Refresh.
	/// </summary>
	public class MemoryCache<T> : ICacheEntry
	{
		private readonly object _lock = new object();
		private List<T> _items;
		private DateTime _loaded_at;

		public TimeSpan CacheLifetime { get; set; }

		public Func<List<T>> RefreshMethod { get; set; }

		void ICacheEntry.Refresh()
		{
			lock (_lock)
			{
				Load();
			}
		}

		internal List<T> GetItems()
		{
			lock (_lock)
			{
				if (_items == null || DateTime.UtcNow - _loaded_at >= CacheLifetime)
				{
					Load();
				}

				return new List<T>(_items);
			}
		}

		private void Load()
		{
			if (RefreshMethod == null)
			{
				throw new InvalidOperationException("The cache has no refresh method");
			}

			_items = RefreshMethod() ?? new List<T>();
			_loaded_at = DateTime.UtcNow;
		}
	}
}
