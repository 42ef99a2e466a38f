/*
 * Declares plain data classes nested in DataModels for messages, users, products, licenses,
 * shopping carts and ledger records, shaped for JSON serialization with Newtonsoft.Json. They hold
 * no logic apart from NGProductExtended's copy constructor. Most give each new instance a fresh
 * Guid Id, which deserialization replaces when the JSON carries an Id. Reference-typed members
 * such as lists and nested objects have no initializers, so they stay null until assigned or read
 * from JSON.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;

namespace valleVio
{
    public class DataModels
    {
        public class SelbevexMessage
        {
            /// <summary>
            /// Each new message gets a random Id, while FromUser and ToUser stay Guid.Empty unless
            /// set.
            /// </summary>
            public Guid Id { get; set; } = Guid.NewGuid();
            public bool IsSystemMessage { get; set; }
            public bool InstantPopup { get; set; }
            public Guid FromUser { get; set; }
            public Guid ToUser { get; set; }
            public string Subject { get; set; }
            public string Body { get; set; }
            public bool HasBeenSeen { get; set; }
        }
        public class VaultModels
        {
            public class Song
            {
                public Guid Id { get; set; } = Guid.NewGuid();
                public string Author { get; set; }
                public string TrackName { get; set; }
                public string FileName { get; set; }
                public string AuthorKey { get; set; }
            }
            public class Artist
            {
                public Guid Id { get; set; } = Guid.NewGuid();
                public string Name { get; set; }
                public string AuthorKey { get; set; }
            }

        }
        public class AppConnectionRequest
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public Guid RequestId { get; set; }
            public DateTime Requested { get; set; }
            public string MachineName { get; set; }
            public string OS { get; set; }
            /// <summary>
            /// Nullable, so a request can carry no user, unlike RequestId, which defaults to
            /// Guid.Empty.
            /// </summary>
            public Guid? ConnectedUser { get; set; }
        }
        public class ShoppingCart
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public Guid UserId { get; set; }
            /// <summary>
            /// Not initialized, so a new cart has null Items rather than an empty list.
            /// </summary>
            public List<ShoppingCartItem> Items { get; set; }
        }
        public class ShoppingCartItem
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public Guid ProductId { get; set; }
            public Guid LicenseId { get; set; }
        }

        public class User
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string Name { get; set; }
            public string Email { get; set; }
            public string UserSalt { get; set; }
            public string Password { get; set; }
            public string EmailAuthentication { get; set; }
            public bool EmailAuthenticated { get; set; }
            public string AuthKey { get; set; }
            public Socials Socials { get; set; }
            public string Patreon { get; set; }
        }

        public class Socials
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string Youtube { get; set; }
            public string SoundCloud { get; set; }
            public string BandCamp { get; set; }
            public string XboxLive { get; set; }
        }
        /// <summary>
        /// Unlike most models here, AuthReturn and AuthRequest have no Id property.
        /// </summary>
        public class AuthReturn
        {
            public Guid UserId { get; set; }
            public string Name { get; set; }
            public string AuthKey { get; set; }
        }
        public class UserLicense
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public Guid ProductId { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// DateTime properties left unset hold DateTime.MinValue.
            /// </summary>
            public DateTime Obtained { get; set; }
            public DateTime ValidUntil { get; set; }
        }

        /// <summary>
        /// Unset ProductType properties default to Product, the member with value 0.
        /// </summary>
        public enum ProductType
        {
            Product,
            LoopPack,
            Machine
        }
        public class NGSupports
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string ProductFourLetterCode { get; set; }
            public ProductType ProductType { get; set; }

        }

        public class NGProductImage
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string ProductFourLetterCode { get; set; }
            public string Url { get; set; }
        }

        /// <summary>
        /// Values are powers of two so they combine, e.g. Free | HasDemo is 5 and Paid |
        /// CanBeRented is 10; no member is 0, so an unset value has no name.
        /// </summary>
        [Flags]
        public enum LicenseAssigned
        {
            Free = 1,
            Paid = 2,
            HasDemo = 4,
            CanBeRented = 8,
        }
        public class NGLedger
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public Guid FromUserId { get; set; }
            public Guid ToUserId { get; set; }
            /// <summary>
            /// Decimal keeps base-10 amounts exact, e.g. 0.1 + 0.2 is exactly 0.3.
            /// </summary>
            public decimal Amount { get; set; }
            public string ExternalReference { get; set; }
            public string Description { get; set; }
            public DateTime Date { get; set; }
        }
        public class NGProductExtended : NGProduct
        {
            public List<ProductType> Supports { get; set; }
            public List<string> Images { get; set; }
            public User CreatedByUser { get; set; }
            public NGLicense PrimaryLicense { get; set; }
            /// <summary>
            /// JsonIgnore keeps both textures out of Newtonsoft serialization, so they are never
            /// written and stay null after deserialization.
            /// </summary>
            [JsonIgnore]
            public Texture2D ProductImage { get; set; }
            [JsonIgnore]
            public Texture2D ProductImageBlur { get; set; }

            /// <summary>
            /// With this public parameterless constructor present, Newtonsoft.Json uses it rather
            /// than the copy constructor when deserializing.
            /// </summary>
            public NGProductExtended()
            { }
            /// <summary>
            /// Copies the base product's fields one by one; UsageLicense is not among them and
            /// stays 0, and Supports, Images, CreatedByUser and PrimaryLicense stay null.
            /// </summary>
            public NGProductExtended (NGProduct product)
            {
                this.FourLetterCode = product.FourLetterCode;
                this.Name = product.Name;
                this.CreatedBy = product.CreatedBy;
                this.CreatedOn = product.CreatedOn;
                this.Id = product.Id;
                this.ProductType = product.ProductType;
                this.SalesPitch = product.SalesPitch;
                this.SalesPitchExtended = product.SalesPitchExtended;
                this.IsInLauncher = product.IsInLauncher;
                this.DemoMP3 = product.DemoMP3;
            }

        }
        public class NGProduct
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string Name { get; set; }
            public string FourLetterCode { get; set; }
            public ProductType ProductType { get; set; }
            public string SalesPitch { get; set; }
            public string SalesPitchExtended { get; set; }
            public Guid CreatedBy { get; set; }
            public DateTime CreatedOn { get; set; }
            public bool IsInLauncher { get; set; }

            public string DemoMP3 { get; set; }

            public int UsageLicense { get; set; }
        }
        public class NGLicense
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string Name { get; set; }
            public string FourLetterCode { get; set; }
            public decimal Cost { get; set; }
            public bool IsOneTime { get; set; }
            public bool AutoRenew { get; set; }
            /// <summary>
            /// Nullable, so a missing length is distinct from a length of 0.
            /// </summary>
            public int? LicenseLength { get; set; }
            public bool AppearsInStore { get; set; }
        }
        /// <summary>
        /// Pairs a product with a license through string fields rather than Guids.
        /// </summary>
        public class NGProductLicense
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string ProductFLC { get; set; }
            public string LicenseFLC { get; set; }
        }

        public class NGUserLicense
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public Guid UserId { get; set; }
            public string LicenseFLC { get; set; }
            public DateTime Obtained { get; set; }
        }
        public class AuthRequest
        {
            public string Name { get; set; }
            public string Password { get; set; }
        }

    }
}
