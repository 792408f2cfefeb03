/*
 * Shapes for screen share links: the DTO shown to owners, the create, update and resolve commands,
 * the stored record and the resolved result. The stored record keeps the token and password only
 * as hash byte arrays plus a salt. The DTO instead exposes a Token string and just a
 * PasswordProtected flag. ResolvedShareDto pairs the link id with a ScreenVersionDto.
 */
using System;

namespace Talsanix.WebErp.Core.BI2.Contracts
{
    public sealed class ShareLinkDto
    {
        public Guid ShareLinkId { get; set; }
        public Guid ScreenId { get; set; }
        public int VersionNo { get; set; }
        public string Token { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime? RevokedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public long AccessCount { get; set; }
        public bool PasswordProtected { get; set; }
    }

    public sealed class CreateShareLinkCommand
    {
        public Guid ScreenId { get; set; }
        public int VersionNo { get; set; }
        public string Password { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    public sealed class UpdateShareLinkCommand
    {
        public Guid ShareLinkId { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// A bool separate from Password, so a request can state whether the password is to be
        /// replaced whatever Password holds; it is false when omitted.
        /// </summary>
        public bool ReplacePassword { get; set; }
    }

    public sealed class ShareLinkCommand
    {
        public Guid ShareLinkId { get; set; }
    }

    public sealed class ResolveShareLinkCommand
    {
        public string Token { get; set; }
        public string Password { get; set; }
    }

    public sealed class ShareLinkRecord
    {
        public Guid ShareLinkId { get; set; }
        public Guid ScreenId { get; set; }
        /// <summary>
        /// TeamId is on the stored record but not on ShareLinkDto, so it is not part of the link
        /// shape shown to owners.
        /// </summary>
        public string TeamId { get; set; }
        public int VersionNo { get; set; }
        public byte[] TokenHash { get; set; }
        public byte[] PasswordHash { get; set; }
        public byte[] PasswordSalt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime? RevokedAt { get; set; }
    }

    public sealed class ResolvedShareDto
    {
        public Guid ShareLinkId { get; set; }
        public ScreenVersionDto Screen { get; set; }
    }
}
