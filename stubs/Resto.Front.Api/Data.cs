// Stand-in for the terminal's plug-in API (Resto.Front.Api): the data types of orders, payments,
// cheques, users, dialogs and exceptions that the plug-in reads. Only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.Attributes
{
    /// <summary>The terminal's licence module of the plug-in. This stand-in does not check licences.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    /// <summary>Code annotation of the API; the plug-in imports the namespace.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>Extension helpers of the API; the plug-in imports the namespace.</summary>
    public static class PaymentItemExtensions
    {
        public static bool IsActive(this IPaymentItem item) => item.Status != PaymentStatus.Deleted && item.Status != PaymentStatus.Cancelled;
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser : Common.IEntity
    {
        string Name { get; }
    }

    public interface ICredentials
    {
        IUser User { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale : Common.IEntity
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable : Common.IEntity
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public interface IOrder : Common.IEntity
    {
        int Number { get; }

        OrderStatus Status { get; }

        decimal ResultSum { get; }

        IReadOnlyList<IOrderRootItem> Items { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }

        IReadOnlyList<Organization.Sections.ITable> Tables { get; }

        IReadOnlyList<IOrderGuestItem> Guests { get; }
    }

    public interface IOrderGuestItem : Common.IEntity
    {
        string Name { get; }
    }

    public interface IProduct : Common.IEntity
    {
        string Name { get; }

        string Number { get; }
    }

    public interface IOrderRootItem : Common.IEntity
    {
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }

        decimal Amount { get; }

        decimal Price { get; }

        decimal ResultSum { get; }

        decimal? TaxPercent { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }

        IOrderCompoundItemComponent PrimaryComponent { get; }

        IOrderCompoundItemComponent SecondaryComponent { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }

        decimal ResultSum { get; }

        decimal? TaxPercent { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        External
    }

    public enum PaymentStatus
    {
        New,
        Processed,
        Cancelled,
        Storned,
        Deleted
    }

    public interface IPaymentType : Common.IEntity
    {
        string Name { get; }

        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem : Common.IEntity
    {
        IPaymentType Type { get; }

        decimal Sum { get; }

        decimal? MinSum { get; }

        decimal? MaxSum { get; }

        PaymentStatus Status { get; }
    }

    /// <summary>Data the terminal keeps for a payment in progress; the plug-in only passes it on.</summary>
    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum NumericInputMode
    {
        None,
        Number,
        Decimal
    }

    public enum InputDialogTypes
    {
        Number
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnableBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleBarcode { get; set; }
        public string TabTitleNumericString { get; set; }
        public decimal? MinDecimalValue { get; set; }
        public decimal? MaxDecimalValue { get; set; }
        public decimal? DefaultDecimalValue { get; set; }
    }

    public interface IInputDialogResult
    {
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string FullCardTrack { get; set; }
        public string Track2 { get; set; }
        public string Track3 { get; set; }
    }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public long Number { get; set; }
    }

    public class DecimalInputDialogResult : IInputDialogResult
    {
        public decimal Decimal { get; set; }
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public string Result { get; set; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public string Barcode { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    /// <summary>The terminal's dialogs. A cancelled chooser returns -1 and a cancelled input dialog null.</summary>
    public interface IViewManager
    {
        int ShowChooserPopup(string title, List<string> items);

        string ShowKeyboard(string caption, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword, string placeholder, string hint);

        IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);

        IInputDialogResult ShowInputDialog(string message, InputDialogTypes type);

        void ShowOkPopup(string title, string message, string buttonText = null);

        void ShowErrorPopup(string message, string buttonText);

        bool ShowYesNoPopup(string title, string message);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }

    public interface IPaymentScreenUpdatedContext
    {
        Guid OrderId { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Changes collected and applied together by IOperationService.SubmitChanges.</summary>
    public interface IEditSession
    {
        IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, string comment);

        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);

        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order);
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>Declared by the API; this stand-in checks no licence and never throws it.</summary>
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message)
        {
        }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool forceCloseTerminal = false) : base(message)
        {
            ForceCloseTerminal = forceCloseTerminal;
        }

        public bool ForceCloseTerminal { get; }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException() : base("Cancelled by cashier")
        {
        }
    }
}
