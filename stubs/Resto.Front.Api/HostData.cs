// Stand-in for the terminal's plug-in API (Resto.Front.Api), terminal side: the in-memory
// orders, payment lines and other objects the terminal hands to plug-ins, and its log and
// data folder. A snapshot is handed out, so a plug-in refetches the order after an edit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Host
{
    public sealed class Product : IProduct
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
    }

    public sealed class ProductItem : IOrderProductItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum => Math.Round(Amount * Price, 2, MidpointRounding.AwayFromZero);
        public decimal? TaxPercent { get; set; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        /// <summary>Key of the payment system that serves the type; null for cash and bank card.</summary>
        public string PaymentSystemKey { get; set; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public decimal? MinSum { get; set; }
        public decimal? MaxSum { get; set; }
        public PaymentStatus Status { get; set; }
        /// <summary>Added by the cashier as preliminary: its payment system is asked before its sum is edited.</summary>
        public bool IsPreliminary { get; set; }

        public PaymentItem Copy() => (PaymentItem)MemberwiseClone();
    }

    public sealed class Table : ITable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
    }

    public sealed class Guest : IOrderGuestItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum => ItemList.Where(i => !i.Deleted).Sum(i => i.ResultSum);
        public List<ProductItem> ItemList { get; set; } = new List<ProductItem>();
        public List<PaymentItem> PaymentList { get; set; } = new List<PaymentItem>();
        public List<Table> TableList { get; set; } = new List<Table>();
        public List<Guest> GuestList { get; set; } = new List<Guest>();
        public IReadOnlyList<IOrderRootItem> Items => ItemList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
        public IReadOnlyList<ITable> Tables => TableList;
        public IReadOnlyList<IOrderGuestItem> Guests => GuestList;

        public Order Snapshot()
        {
            var copy = (Order)MemberwiseClone();
            copy.ItemList = ItemList.ToList();
            copy.PaymentList = PaymentList.Select(p => p.Copy()).ToList();
            copy.TableList = TableList.ToList();
            copy.GuestList = GuestList.ToList();
            return copy;
        }
    }

    public sealed class User : IUser
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class Credentials : ICredentials
    {
        public IUser User { get; set; }
    }

    public sealed class PointOfSale : IPointOfSale
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    /// <summary>The terminal's log: one timestamped line an entry.</summary>
    public sealed class TextLog : ILog
    {
        private readonly TextWriter writer;

        public TextLog(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            lock (writer)
            {
                writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
                writer.Flush();
            }
        }
    }

    /// <summary>The plug-in's data folder, created on first use.</summary>
    public sealed class FolderIntegration : IPluginIntegrationService
    {
        private readonly string folder;

        public FolderIntegration(string folder)
        {
            this.folder = Path.GetFullPath(folder);
        }

        public string GetDataStorageDirectoryPath()
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
