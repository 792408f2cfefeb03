/*
 * Plain data shapes for managing data sources. DataSourceDto is the listing shape and reports only
 * whether a secret exists. DataSourceSecretDto pairs the source config with the secret as an
 * encrypted byte array and a key version. The command classes carry create, update and id-only
 * requests.
 */
using System;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    public sealed class DataSourceDto
    {
        public Guid DataSourceId { get; set; }
        public string Name { get; set; }
        public string SourceType { get; set; }
        public string ConfigJson { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Only a flag is exposed; no member of this class holds the secret itself.
        /// </summary>
        public bool HasSecret { get; set; }
        public string KeyVersion { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string UpdatedBy { get; set; }
    }

    public sealed class DataSourceSecretDto
    {
        public Guid DataSourceId { get; set; }
        public string SourceType { get; set; }
        public string ConfigJson { get; set; }
        public byte[] EncryptedSecret { get; set; }
        public string KeyVersion { get; set; }
    }

    public class CreateDataSourceCommand
    {
        public string Name { get; set; }
        public string SourceType { get; set; }
        public string ConfigJson { get; set; }
        public string Secret { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Inherits every create field, so an update carries Name, SourceType, ConfigJson, Secret and
    /// IsEnabled together with the id.
    /// </summary>
    public sealed class UpdateDataSourceCommand : CreateDataSourceCommand
    {
        public Guid DataSourceId { get; set; }
        /// <summary>
        /// A bool defaults to false, so a request that omits this property leaves it false.
        /// </summary>
        public bool ReplaceSecret { get; set; }
    }

    public sealed class DataSourceCommand
    {
        public Guid DataSourceId { get; set; }
    }

    public sealed class DataSourceTestDto
    {
        public bool Connected { get; set; }
        public long ElapsedMilliseconds { get; set; }
        public string ServerVersion { get; set; }
    }
}
