/*
 * Plain data holders for a user account, an authentication request and its reply, a package blob
 * with its author, machine and license, and a product record. Every member is an auto-property, so
 * these classes only store values.
 */
using System;

namespace dorvezo.valleVio
{
    public class User
    {
        /// <summary>
        /// Each new User gets a fresh Guid from this initializer, and setting Id replaces it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string Email { get; set; }

        public string UserSalt { get; set; }

        public string Password { get; set; }

        public Guid EmailAuthentication { get; set; }

        public bool EmailAuthenticated { get; set; }

        public string AuthKey { get; set; }

    }

    public class AuthReturn
    {
        public Guid UserId { get; set; }

        public string Name { get; set; }

        public string AuthKey { get; set; }
    }

    public class AuthRequest
    {
        public string Name { get; set; }

        public string Password { get; set; }
    }

    public class ChannelPackageContainer
    {
        public Guid Id { get; set; }
        public string PackageName { get; set; }
        public Guid AuthorId { get; set; }
        public string AuthorName { get; set; }
        public Guid Machine { get; set; }
        public LicenseAssigned License { get; set; }

        public byte[] Blob { get; set; }
    }

    public class NGProduct
    {
        /// <summary>
        /// Defaults to a new Guid per instance. CreatedBy starts as Guid.Empty and CreatedOn as
        /// DateTime.MinValue until they are set.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string FourLetterCode { get; set; }
        public ProductType ProductType { get; set; }

        public string SalesPitch { get; set; }
        public string SalesPitchExtended { get; set; }

        public Guid CreatedBy { get; set; }

        public DateTime CreatedOn { get; set; }
    }
}
