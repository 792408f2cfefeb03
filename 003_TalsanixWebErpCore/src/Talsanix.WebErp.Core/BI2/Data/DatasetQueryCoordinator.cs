/*
 * Serves dataset query results through three shared maps keyed by a hash of the request: a
 * time-limited cache, the last successful result for each key, and the queries now running. Query
 * returns a fresh cache hit first; otherwise it joins or starts a single run for the key, so
 * concurrent identical requests share one executor call. Execute stores each success in both the
 * cache and the last-success map. On failure it returns a copy of the last success marked stale,
 * or rethrows when there is none. Results are cloned on the way in and out, so callers who edit
 * the returned lists or rows do not change stored copies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Talsanix.WebErp.Core.BI2.Data
{
    /// <summary>
    /// Describes one query. Every property feeds the cache key, so two requests share results only
    /// when all of them match.
    /// </summary>
    public sealed class DatasetQueryRequest
    {
        public DatasetQueryRequest()
        {
            Parameters = new Dictionary<string, object>();
        }

        public string DatasetVersionId { get; set; }
        public IDictionary<string, object> Parameters { get; set; }
        public string PermissionScope { get; set; }
        public object ParentKeyValue { get; set; }
    }

    public sealed class DatasetField
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public sealed class DatasetQueryResult
    {
        public DatasetQueryResult()
        {
            Rows = new List<IDictionary<string, object>>();
            Fields = new List<DatasetField>();
        }

        public IList<IDictionary<string, object>> Rows { get; set; }
        public IList<DatasetField> Fields { get; set; }
        /// <summary>
        /// The coordinator sets these three; a stale result is an earlier success returned after a
        /// refresh failed.
        /// </summary>
        public bool Stale { get; set; }
        public DateTime LastSuccessAt { get; set; }
        public string ErrorCode { get; set; }
    }

    public sealed class DatasetQueryCoordinator
    {
        /// <summary>
        /// Lifetime of a cache entry. Zero or a negative value turns off cache reads, though
        /// Execute still writes successes to the cache.
        /// </summary>
        private readonly TimeSpan _ttl;
        private readonly ConcurrentDictionary<string, CacheEntry> _cache =
            new ConcurrentDictionary<string, CacheEntry>();
        private readonly ConcurrentDictionary<string, DatasetQueryResult> _lastSuccess =
            new ConcurrentDictionary<string, DatasetQueryResult>();
        /// <summary>
        /// Holds one Lazy per key while a query runs; callers who arrive during the run share its
        /// value or its exception.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<DatasetQueryResult>> _inFlight =
            new ConcurrentDictionary<string, Lazy<DatasetQueryResult>>();

        public DatasetQueryCoordinator(TimeSpan ttl)
        {
            _ttl = ttl;
        }

        public DatasetQueryResult Query(DatasetQueryRequest request, DatasetQueryExecutor executor)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (executor == null) throw new ArgumentNullException("executor");
            string key = BuildKey(request);
            CacheEntry cached;
            // An entry is served only while it is younger than the TTL. Older entries stay in the
            // map until the next success replaces them or Invalidate removes them.
            if (_ttl > TimeSpan.Zero && _cache.TryGetValue(key, out cached)
                && DateTime.UtcNow - cached.CreatedAtUtc < _ttl)
            {
                return Clone(cached.Value);
            }

            // Under a race GetOrAdd may build more than one Lazy, but only one is stored, and only
            // the stored one runs the executor. ExecutionAndPublication makes other threads wait
            // for that run. If the executor throws and there is no earlier success, the Lazy keeps
            // that exception and every waiter receives it.
            Lazy<DatasetQueryResult> shared = _inFlight.GetOrAdd(key, delegate
            {
                return new Lazy<DatasetQueryResult>(
                    () => Execute(key, request, executor),
                    LazyThreadSafetyMode.ExecutionAndPublication);
            });
            try
            {
                return Clone(shared.Value);
            }
            finally
            {
                // Once a caller has its value the entry is removed, so the next request starts a
                // fresh run instead of reusing a finished or failed Lazy.
                Lazy<DatasetQueryResult> removed;
                _inFlight.TryRemove(key, out removed);
            }
        }

        /// <summary>
        /// A null or empty id clears the whole cache. Otherwise every key that contains the id,
        /// ignoring case, is dropped, which covers keys built with that id as their prefix. The
        /// last-success map is kept, so a later failure can still fall back to it.
        /// </summary>
        public void Invalidate(string datasetVersionId)
        {
            foreach (string key in _cache.Keys)
            {
                if (string.IsNullOrEmpty(datasetVersionId)
                    || key.IndexOf(datasetVersionId, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    CacheEntry removed;
                    _cache.TryRemove(key, out removed);
                }
            }
        }

        private DatasetQueryResult Execute(string key, DatasetQueryRequest request, DatasetQueryExecutor executor)
        {
            try
            {
                DatasetQueryResult result = executor(request);
                result.Stale = false;
                result.ErrorCode = null;
                // A LastSuccessAt supplied by the executor is kept; only the default value is
                // replaced with the current time.
                if (result.LastSuccessAt == default(DateTime))
                {
                    result.LastSuccessAt = DateTime.UtcNow;
                }
                // The stored snapshot is a separate copy, so the cache never shares row
                // dictionaries with the result that Query clones and hands out.
                DatasetQueryResult successSnapshot = Clone(result);
                _lastSuccess[key] = successSnapshot;
                _cache[key] = new CacheEntry { Value = successSnapshot, CreatedAtUtc = DateTime.UtcNow };
                return result;
            }
            catch
            {
                DatasetQueryResult last;
                // With no earlier success for this exact key, the original exception propagates to
                // every caller of the run.
                if (!_lastSuccess.TryGetValue(key, out last))
                {
                    throw;
                }
                DatasetQueryResult stale = Clone(last);
                stale.Stale = true;
                stale.ErrorCode = "DATASET_REFRESH_FAILED";
                return stale;
            }
        }

        /// <summary>
        /// Example: version v1, scope s, no parent, and parameters b=2 and a=1 give the raw text
        /// v1|s|parent=|a=1|b=2. Parameters are sorted ordinally so their insertion order does not
        /// change the key, and the invariant culture keeps numbers and dates formatted the same
        /// way. The key is v1: followed by the Base64 SHA-256 of that text, which keeps the version
        /// id readable for Invalidate.
        /// </summary>
        private static string BuildKey(DatasetQueryRequest request)
        {
            StringBuilder raw = new StringBuilder();
            raw.Append(request.DatasetVersionId ?? string.Empty).Append('|')
               .Append(request.PermissionScope ?? string.Empty).Append("|parent=")
               .Append(Convert.ToString(request.ParentKeyValue, CultureInfo.InvariantCulture));
            foreach (KeyValuePair<string, object> pair in
                (request.Parameters ?? new Dictionary<string, object>()).OrderBy(item => item.Key, StringComparer.Ordinal))
            {
                raw.Append('|').Append(pair.Key).Append('=')
                   .Append(Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
            }
            using (SHA256 sha = SHA256.Create())
            {
                return (request.DatasetVersionId ?? string.Empty) + ":" + Convert.ToBase64String(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(raw.ToString())));
            }
        }

        /// <summary>
        /// Copies the Fields and Rows lists and each row dictionary; the values inside the rows are
        /// shared, not copied.
        /// </summary>
        private static DatasetQueryResult Clone(DatasetQueryResult source)
        {
            DatasetQueryResult copy = new DatasetQueryResult
            {
                Stale = source.Stale,
                LastSuccessAt = source.LastSuccessAt,
                ErrorCode = source.ErrorCode
            };
            foreach (DatasetField field in source.Fields)
            {
                copy.Fields.Add(new DatasetField { Name = field.Name, Type = field.Type });
            }
            foreach (IDictionary<string, object> row in source.Rows)
            {
                copy.Rows.Add(new Dictionary<string, object>(row));
            }
            return copy;
        }

        /// <summary>
        /// Query compares CreatedAtUtc against the TTL to decide whether Value is still fresh.
        /// </summary>
        private sealed class CacheEntry
        {
            public DatasetQueryResult Value;
            public DateTime CreatedAtUtc;
        }
    }
}
