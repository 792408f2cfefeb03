/*
 * Builds the ordered list of BI2 schema migrations from SQL scripts embedded in this assembly.
 * Load scans manifest resource names containing ".Database.BI2." and keeps those ending in a
 * three-digit id, an underscore and ".sql". It reads each one as strict UTF-8, rejects GO
 * separators, and records a SHA-256 hex checksum of the raw bytes. The result is sorted by id, and
 * the ids must run 1, 2, 3 and so on without gaps, or InvalidOperationException is thrown.
 * GetMigrations just calls Load, so every call rereads and rehashes the resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Talsanix.WebErp.Core.BI2.Database
{
    public static class BigScreenSchemaMigrationCatalog
    {
        /// <summary>
        /// Matches the last dotted segment: "X.Database.BI2.007_add_widgets.sql" captures id "007"
        /// and script name "007_add_widgets.sql". The part after the underscore may not contain
        /// dots.
        /// </summary>
        private static readonly Regex ScriptNamePattern = new Regex(
            "(?:^|\\.)((?<id>\\d{3})_[^\\.]+\\.sql)$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Multiline and case-insensitive: matches any line holding only GO, optionally followed by
        /// a trailing -- comment.
        /// </summary>
        private static readonly Regex GoBatchPattern = new Regex(
            "(?im)^\\s*GO(?:\\s*(?:--.*)?)?\\s*$",
            RegexOptions.CultureInvariant);

        public static IList<BigScreenSchemaMigration> Load()
        {
            Assembly assembly = typeof(BigScreenSchemaMigrationCatalog).Assembly;
            string[] names = assembly.GetManifestResourceNames();
            List<BigScreenSchemaMigration> migrations = new List<BigScreenSchemaMigration>();
            HashSet<int> ids = new HashSet<int>();

            foreach (string name in names)
            {
                if (name.IndexOf(".Database.BI2.", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                Match match = ScriptNamePattern.Match(name);
                if (!match.Success)
                {
                    continue;
                }

                int id = int.Parse(match.Groups["id"].Value);
                // Ids must be unique whatever the rest of the name is, so "001_a.sql" and
                // "001_b.sql" together fail here. The name tie-break in the sort only matters for
                // equal ids, which this check excludes.
                if (!ids.Add(id))
                {
                    throw new InvalidOperationException("Duplicate BI2 schema migration id " + id + ".");
                }

                string scriptName = match.Groups[1].Value;
                byte[] bytes;
                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("BI2 schema migration resource was not found: " + name);
                    }

                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        bytes = memory.ToArray();
                    }
                }

                string script;
                try
                {
                    // Passing true for the second argument makes malformed byte sequences throw
                    // instead of being replaced. The checksum is taken over the raw bytes, not
                    // over this decoded text.
                    script = new UTF8Encoding(false, true).GetString(bytes);
                }
                catch (DecoderFallbackException exception)
                {
                    throw new InvalidOperationException("BI2 schema migration is not valid UTF-8: " + scriptName, exception);
                }

                if (GoBatchPattern.IsMatch(script))
                {
                    throw new InvalidOperationException("GO batch separators are not supported in BI2 migration " + scriptName + ".");
                }

                migrations.Add(new BigScreenSchemaMigration(
                    id,
                    scriptName,
                    ComputeChecksum(bytes),
                    script,
                    name));
            }

            migrations.Sort(delegate(BigScreenSchemaMigration left, BigScreenSchemaMigration right)
            {
                int result = left.MigrationId.CompareTo(right.MigrationId);
                return result != 0
                    ? result
                    : StringComparer.OrdinalIgnoreCase.Compare(left.ScriptName, right.ScriptName);
            });

            if (migrations.Count == 0)
            {
                throw new InvalidOperationException("No embedded BI2 schema migrations were found.");
            }

            // After sorting, position i must hold id i+1. For example, ids 1, 2, 4 fail at index
            // 2.
            for (int i = 0; i < migrations.Count; i++)
            {
                if (migrations[i].MigrationId != i + 1)
                {
                    throw new InvalidOperationException("BI2 schema migration ids must be a continuous sequence starting at 001.");
                }
            }

            // Callers get a read-only wrapper, so they cannot add or remove migrations.
            return migrations.AsReadOnly();
        }

        public static IList<BigScreenSchemaMigration> GetMigrations()
        {
            return Load();
        }

        private static string ToHex(byte[] bytes)
        {
            // Each byte becomes two lowercase hex characters, so a SHA-256 hash gives 64
            // characters.
            StringBuilder result = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
            {
                result.Append(value.ToString("x2"));
            }

            return result.ToString();
        }

        private static string ComputeChecksum(byte[] bytes)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return ToHex(sha256.ComputeHash(bytes));
            }
        }
    }
}
