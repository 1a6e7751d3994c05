/*
 * Defines the JSON shapes for farmers, their orders, payments, ledgers and receipts. List members
 * start empty, so a reply that omits them deserializes to an empty list, while an explicit null in
 * the JSON still sets them to null.
 */
namespace VELVELIA.Mobile.Models;

/// <summary>
/// One row of the farmer list; SalesHomePage passes FarmerId, FarmerCode and FarmerName to the
/// payment page, and FarmerId, FarmerName and Mobile to the purchase history page.
/// </summary>
public class FarmerDto
{
    public int FarmerId { get; set; }
    public string FarmerCode { get; set; } = string.Empty;
    public string FarmerName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
}

public class FarmerAccountSummaryDto
{
    public decimal OutstandingBalance { get; set; }
    public DateTime? LastTransactionDateUtc { get; set; }
    public decimal? LastTransactionAmount { get; set; }
}

/// <summary>
/// Posted to the receive payment endpoint; ReferenceNumber and Remarks may be null, the other
/// fields always carry a value.
/// </summary>
public class CreateReceivePaymentMobileDto
{
    public int FarmerId { get; set; }
    public string PaymentMode { get; set; } = string.Empty;
    public string? ReferenceNumber { get; set; }
    public decimal Amount { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// Read only from a 2xx reply; otherwise the caller gets null instead.
/// </summary>
public class CreateReceivePaymentResultMobileDto
{
    public int TransactionId { get; set; }
    public decimal NewBalance { get; set; }
}

/// <summary>
/// An order with its lines and the payments made against it.
/// </summary>
public class FarmerOrderMobileDto
{
    public int SaleOrderId { get; set; }
    public DateTime? SaleDate { get; set; }
    public decimal TotalAmount { get; set; }
    public string? PaymentMode { get; set; }
    public List<FarmerOrderItemMobileDto> Items { get; set; } = new();
    public List<FarmerOrderPaymentMobileDto> Payments { get; set; } = new();
}

public class FarmerOrderItemMobileDto
{
    public string? SpeciesName { get; set; }
    public string? Stage { get; set; }
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>A payment, on an order or in the farmer's ledger.</summary>
public class FarmerOrderPaymentMobileDto
{
    public DateTime? TransactionDate { get; set; }
    public decimal Amount { get; set; }
    public string PaymentMode { get; set; } = string.Empty;
    public string? ReferenceNumber { get; set; }
    public int? SaleOrderId { get; set; }
}

/// <summary>
/// Returned by the ledger endpoint for the requested date range, with the balance next to the
/// payments.
/// </summary>
public class FarmerPaymentLedgerDto
{
    public decimal OutstandingBalance { get; set; }
    public List<FarmerOrderPaymentMobileDto> Payments { get; set; } = new();
}

/// <summary>
/// Carries the outstanding amount before the payment and the balance after it, next to farmer and
/// hatchery details.
/// </summary>
public class PaymentReceiptDto
{
    public int TransactionId { get; set; }
    public DateTime PaymentDate { get; set; }
    public string FarmerName { get; set; } = string.Empty;
    public string? FarmerCode { get; set; }
    public string HatcheryName { get; set; } = string.Empty;
    public string? Block { get; set; }
    public string? District { get; set; }
    public string PaymentMode { get; set; } = string.Empty;
    public string? ReferenceNumber { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal PreviousOutstanding { get; set; }
    public decimal NewBalance { get; set; }
}

/// <summary>
/// Balance and ReceivedAmount are separate fields beside TotalAmount; nothing here derives one from
/// the others.
/// </summary>
public class SaleReceiptDto
{
    public int SaleOrderId { get; set; }
    public DateTime SaleDate { get; set; }
    public string FarmerName { get; set; } = string.Empty;
    public string? FarmerCode { get; set; }
    public List<SaleReceiptItemDto> Items { get; set; } = new();
    public decimal TotalAmount { get; set; }
    public string PaymentMode { get; set; } = string.Empty;
    public decimal ReceivedAmount { get; set; }
    public string? ReferenceNumber { get; set; }
    public decimal Balance { get; set; }
    public string HatcheryName { get; set; } = string.Empty;
    public string? Block { get; set; }
    public string? District { get; set; }
}

/// <summary>
/// A receipt line whose Amount comes as a field from the server, not computed by this class.
/// </summary>
public class SaleReceiptItemDto
{
    public string SpeciesName { get; set; } = string.Empty;
    public string StageName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal RatePerUnitCount { get; set; }
    public int UnitCount { get; set; }
    public decimal Amount { get; set; }
}
