/*
 * Plain data types for messages, a song vault, app connection requests, shopping carts, users and
 * the newer product and license store, all nested inside one outer class. The `using static`
 * directive lets these nested types name each other without the outer class prefix. Most types
 * give each new instance its own Guid Id through a property initializer. Products and licenses are
 * joined by four-letter code strings rather than by Guid. `NGProductExtended` is built by copying
 * an `NGProduct` and then adding lists that the caller fills in.
 */
using System;
using System.Collections.Generic;
using static ValsaRix.DataModels;

namespace ValsaRix
{
    /// <summary>
    /// The outer class holds no members of its own and serves only as a container for the nested
    /// types.
    /// </summary>
    public class DataModels
    {
        #region Inboxes

        public class SelbevexMessage
        {
            /// <summary>
            /// The initializer runs on every construction, so two new messages never share an Id
            /// unless one is assigned.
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

        #endregion

        #region Vault

        public class VaultModels
        {
            public class Song
            {
                public Guid Id { get; set; } = Guid.NewGuid();
                public string Author { get; set; }
                public string TrackName { get; set; }
                public string FileName { get; set; }
                /// <summary>
                /// Song and Artist both carry an AuthorKey string, and no Guid field joins them in
                /// these types.
                /// </summary>
                public string AuthorKey { get; set; }
            }
            public class Artist
            {
                public Guid Id { get; set; } = Guid.NewGuid();
                public string Name { get; set; }
                public string AuthorKey { get; set; }
            }
        }

        #endregion

        #region App Connection

        public class AppConnectionRequest
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            /// <summary>
            /// RequestId is a separate value from Id, which is generated per instance.
            /// </summary>
            public Guid RequestId { get; set; }
            public DateTime Requested { get; set; }
            public string MachineName { get; set; }
            public string OS { get; set; }
            /// <summary>
            /// Nullable, so a request can exist with no user Guid attached.
            /// </summary>
            public Guid? ConnectedUser { get; set; }
        }

        #endregion

        #region Shopping Cart

        public class ShoppingCart
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public Guid UserId { get; set; }
            /// <summary>
            /// There is no initializer, so a new cart has a null Items list until one is assigned.
            /// </summary>
            public List<ShoppingCartItem> Items { get; set; }
        }

        public class ShoppingCartItem
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            /// <summary>
            /// Cart items point at a product and a license by Guid, while the NG link types below
            /// use four-letter codes.
            /// </summary>
            public Guid ProductId { get; set; }
            public Guid LicenseId { get; set; }
        }

        #endregion

        #region User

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
            /// <summary>
            /// Socials is a separate object with its own Id and is not created with the User, so it
            /// is null until set.
            /// </summary>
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
        /// A small return shape with no generated Id; UserId must be copied in explicitly.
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
            public DateTime Obtained { get; set; }
            public DateTime ValidUntil { get; set; }
        }


        #endregion

        #region New Instrument Storage

        /// <summary>
        /// Members are distinct powers of two so they can be combined, e.g. Free | HasDemo gives 5.
        /// No member is named for the value 0.
        /// </summary>
        [Flags]
        public enum LicenseAssigned
        {
            Free = 1,
            Paid = 2,
            HasDemo = 4,
            CanBeRented = 8
        }

        public class NGSupports
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string ProductFourLetterCode { get; set; }
            /// <summary>
            /// Pairs a product code with one ProductType; one product code can appear in several
            /// rows.
            /// </summary>
            public ProductType ProductType { get; set; }
        }

        public class NGProductImage
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string ProductFourLetterCode { get; set; }
            public string Url { get; set; }
        }

        public class NGLedger
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public Guid FromUserId { get; set; }
            public Guid ToUserId { get; set; }
            /// <summary>
            /// decimal keeps currency amounts exact in base ten.
            /// </summary>
            public decimal Amount { get; set; }
            public string ExternalReference { get; set; }
            public string Description { get; set; }
            public DateTime Date { get; set; }
        }

        /// <summary>
        /// The Supports, Images and CreatedByUser lists and references are not set by the
        /// constructor and stay null until the caller fills them.
        /// </summary>
        public class NGProductExtended : NGProduct
        {
            public List<ProductType> Supports { get; set; }
            public List<string> Images { get; set; }
            public User CreatedByUser { get; set; }

            /// <summary>
            /// The base initializer first generates a fresh Id, and the copy below then overwrites
            /// it with the source product's Id. A property added to NGProduct is not copied unless
            /// a line is added here.
            /// </summary>
            public NGProductExtended(NGProduct product)
            {
                FourLetterCode = product.FourLetterCode;
                Name = product.Name;
                CreatedBy = product.CreatedBy;
                CreatedOn = product.CreatedOn;
                Id = product.Id;
                ProductType = product.ProductType;
                SalesPitch = product.SalesPitch;
                SalesPitchExtended = product.SalesPitchExtended;
                IsInLauncher = product.IsInLauncher;
            }
        }

        #region Product

        /// <summary>
        /// ProductType has explicit values, and Product is 0, so an unset ProductType reads as
        /// Product.
        /// </summary>
        public enum ProductType
        {
            Product = 0,
            LoopPack = 1,
            Machine = 2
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
        }

        #endregion

        #region License

        public class NGLicense
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string Name { get; set; }
            public string FourLetterCode { get; set; }
            public decimal Cost { get; set; }
            public bool IsOneTime { get; set; }
            public bool AutoRenew { get; set; }
            /// <summary>
            /// Nullable, so a license can carry no length value at all.
            /// </summary>
            public int? LicenseLength { get; set; }
            public bool AppearsInStore { get; set; }

        }

        #endregion

        #region Linking

        /// <summary>
        /// Link row joining a product code to a license code. Nothing here stops duplicate pairs.
        /// </summary>
        public class NGProductLicense
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string ProductFLC { get; set; }
            public string LicenseFLC { get; set; }
        }

        /// <summary>
        /// Unlike UserLicense, this row records when the license was obtained but holds no
        /// ValidUntil.
        /// </summary>
        public class NGUserLicense
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public Guid UserId { get; set; }
            public string LicenseFLC { get; set; }
            public DateTime Obtained { get; set; }
        }

        #endregion

        public class AuthRequest
        {
            public string Name { get; set; }
            public string Password { get; set; }
        }

        #endregion
    }
}
