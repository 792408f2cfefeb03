/*
 * Shapes for configuring allowed external origins and for carrying one external HTTP request and
 * its response. Origin records hold method and header lists, a revision and an optional archive
 * time. The update command inherits every create field and adds the id and an expected revision.
 * The request command carries a screen id or share credentials next to the target URL, method,
 * headers and body.
 */
using System;
using System.Collections.Generic;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    public sealed class ExternalOriginDto
    {
        public Guid ExternalOriginId { get; set; }
        public string Name { get; set; }
        public string Origin { get; set; }
        /// <summary>
        /// These lists have no initializer, so they stay null unless a caller or deserializer sets
        /// them.
        /// </summary>
        public IList<string> AllowedMethods { get; set; }
        public IList<string> AllowedHeaders { get; set; }
        public bool Enabled { get; set; }
        public long Revision { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? ArchivedAt { get; set; }
    }

    public class CreateExternalOriginCommand
    {
        public string Name { get; set; }
        public string Origin { get; set; }
        public IList<string> AllowedMethods { get; set; }
        public IList<string> AllowedHeaders { get; set; }
        public bool Enabled { get; set; }
    }

    public sealed class UpdateExternalOriginCommand : CreateExternalOriginCommand
    {
        public Guid ExternalOriginId { get; set; }
        /// <summary>
        /// The same long type as Revision on ExternalOriginDto; it holds the revision the caller
        /// last read.
        /// </summary>
        public long ExpectedRevision { get; set; }
    }

    public sealed class ExternalOriginCommand
    {
        public Guid ExternalOriginId { get; set; }
    }

    /// <summary>
    /// External HTTP(S) is accepted only after resolving a concrete external
    /// screen or share access; this DTO defines the request boundary so it
    /// cannot be widened into a generic outbound proxy.
    /// </summary>
    public sealed class ExternalRequestCommand
    {
        /// <summary>
        /// Nullable, so a request can leave the screen unset and supply ShareToken and
        /// SharePassword instead.
        /// </summary>
        public Guid? ScreenId { get; set; }
        public string ShareToken { get; set; }
        public string SharePassword { get; set; }
        public string Url { get; set; }
        public string Method { get; set; }
        public IDictionary<string, string> Headers { get; set; }
        public string Body { get; set; }
    }

    public sealed class ExternalResponseDto
    {
        public int StatusCode { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// SizeBytes is an int while DurationMilliseconds is a long.
        /// </summary>
        public int SizeBytes { get; set; }
        public long DurationMilliseconds { get; set; }
    }
}
