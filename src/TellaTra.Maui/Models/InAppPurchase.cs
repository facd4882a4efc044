/*
 * Data-only record of a store purchase: order, product, token, payload, UTC dates, and user and
 * vendor ids.
 */
namespace TellaTra.Maui.Models;

public class InAppPurchase
{
    public long UserID { get; set; }
    public string OrderId { get; set; }
    public DateTime TransactionDateUtc { get; set; }
    public DateTime ExpiryDateUtc { get; set; }
    public string ProductId { get; set; }
    public string PurchaseToken { get; set; }
    public string Payload { get; set; }
    public string UniqueVendorIdentifier { get; set; }
}
