/*
 * Drives the sales screens (pricing, receiving payments, purchase history and payment details).
 * Each test checks the rendered text against the stub server's State, the local cache tables and
 * receipt PDFs written under DataFolder. Day formats a date relative to today in the form the date
 * commands take. OrderDate renders a server order's SaleDate in local time the way the pages show
 * it. AssertOnePagePdf checks that a receipt is a single-page PDF. The last test calls
 * PdfReceiptService directly instead of going through the UI, then uses "show" to read what was
 * shared.
 */
using System.Text;
using System.Text.RegularExpressions;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Services;
using VELVELIA.StubServer;

namespace VELVELIA.Mobile.Tests;

public class SalesTests : AppTest
{
    /// <summary>
    /// A negative argument gives a future date: Day(-1) is tomorrow, used to put From after Up To.
    /// </summary>
    static string Day(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd");

    string OrderDate(int orderId) => State.Orders.Single(o => o.SaleOrderId == orderId).SaleDate.ToLocalTime().ToString("dd-MMM-yyyy");

    static void AssertOnePagePdf(byte[] pdf)
    {
        // Latin1 maps every byte to one character, so the binary PDF can be scanned as text
        // without decoding errors.
        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF", text);
        // Each page object carries /Type /Page; the lookahead skips the /Type /Pages tree node, so
        // exactly one match means one page.
        Assert.Single(Regex.Matches(text, @"/Type\s*/Page(?!s)"));
    }

    [Fact]
    public void PricingEditsGoToTheServerAsOneBatchAndRefreshTheLocalCache()
    {
        ReachHome();
        var page = Do("tap Sales", "tap Pricing");
        // The server starts with prices only for Rohu's Broodstock and Fry Production stages, so
        // pricing is incomplete.
        Assert.Contains("Pricing is incomplete. Add missing prices for all species.", page);

        var dialog = Do("tap Add Pricing");
        // Only the two mapped species are offered.
        Assert.Contains("picker \"Species\": -  [Rohu | Catla]", dialog);
        dialog = Do("pick Species Rohu");
        // Rohu's stage list leaves out the two stages it already has prices for.
        Assert.Contains("picker \"Stage\": -  [Advance Fry Production | Fingerling Production]", dialog);
        // A unit count of 0 is refused before any price check.
        dialog = Do("pick Species Catla", "pick Stage Broodstock", "type Unit Count 0", "type Price (Rs) 120.5", "tap Save");
        Assert.Contains("Please enter a valid unit count.", dialog);
        // With the count valid, a price of 0 is refused in turn.
        Assert.Contains("Please enter a valid price.", Do("type Unit Count 10", "type Price (Rs) 0", "tap Save"));
        page = Do("type Price (Rs) 120.5", "tap Save");
        // The new Catla row appears with its Edit button numbered #3.
        Assert.Contains("Catla\n  Rs 120.5 / 10\n  #3 button ✏ Edit\n  Broodstock", page);

        // Item 2 is Rohu Fry Production; only its price changes, and its unit count of 1000 stays.
        Assert.Contains("Rs 500 / 1000", Do("tap Edit item 2", "type Price (Rs) 500", "tap Save"));
        // "answer Delete" is given before the tap so the confirmation raised by Delete is answered
        // with Delete, removing the Rohu Broodstock row from the list.
        page = Do("tap Edit item 1", "answer Delete", "tap Delete");
        Assert.Contains("ALERT Confirm Delete: Delete pricing for Rohu – Broodstock?", page);
        Assert.Contains("list of 2:", page);
        Assert.Single(State.Prices, p => p.Stage == "Broodstock" && p.SpeciesId == 1);   // not sent yet

        page = Do("tap Save");
        Assert.Contains("ALERT Success: Pricing saved successfully.", page);
        // After a successful save nothing is pending, so Save is disabled again.
        Assert.Contains("button Save (disabled)", page);
        Assert.Contains("list of 2:", page);
        // The batch only upserts, so the deleted row goes inactive.
        var server = State.Prices.OrderBy(p => p.PriceId).Select(p => (p.PriceId, p.SpeciesId, p.Stage, p.RatePerUnitCount, p.UnitCount, p.IsActive)).ToList();
        // The server assigns id 3 to the new row; the deleted row stays with IsActive false, and
        // the edited row holds 500.
        Assert.Equal([(1, 1, "Broodstock", 250m, 1, false), (2, 1, "Fry Production", 500m, 1000, true), (3, 2, "Broodstock", 120.5m, 10, true)], server);
        // The local cache stores IsActive as an integer, hence the comparison with 1.
        Assert.Equal(server, Local<HatcheryPriceLocal>().OrderBy(p => p.PriceId).Select(p => (p.PriceId, p.SpeciesId, p.Stage, p.RatePerUnitCount, p.UnitCount, p.IsActive == 1)));
    }

    [Fact]
    public void PricingInfoLineNamesWhatIsMissing()
    {
        ReachHome();
        State.Prices.Clear();
        var page = Do("tap Sales", "tap Pricing");
        // With no rows there is nothing to send, so Save starts disabled.
        Assert.Contains("No pricing found. Please add pricing.\nlist of 0:\n#1 button Add Pricing\n#2 button Save (disabled)", page);

        string[] stages = ["Broodstock", "Fry Production", "Advance Fry Production", "Fingerling Production"];
        // Four stages for each of species 1 and 2 give eight active prices, covering every mapped
        // species and stage.
        State.Prices.AddRange(new[] { 1, 2 }.SelectMany(s => stages.Select(st => new Price
            { PriceId = State.Prices.Count + 1, HatcheryId = 1, SpeciesId = s, Stage = st, RatePerUnitCount = 10, UnitCount = 1, IsActive = true })).ToList());
        // Going back and reopening makes the page reload from the server.
        page = Do("back", "tap Pricing");
        Assert.Contains("Pricing is complete.", page);
        Assert.Contains("button Add Pricing (disabled)", page);

        // With no species mapped, adding pricing is disabled even though prices exist.
        State.Hatcheries[0].SpeciesIds.Clear();
        page = Do("back", "tap Pricing");
        Assert.Contains("No species mapping found. Please map species first.", page);
        Assert.Contains("button Add Pricing (disabled)", page);
    }

    [Fact]
    public void ARefusedPricingSaveKeepsTheEditsAndTheOldCache()
    {
        ReachHome();
        // The edit is staged on the page only; the server still holds 450 until Save.
        Do("tap Sales", "tap Pricing", "tap Edit item 2", "type Price (Rs) 500", "tap Save");
        State.Hatcheries[0].SpeciesIds.Remove(1);   // Rohu is unmapped on the server meanwhile

        var page = Do("tap Save");
        // The whole batch is refused: the page keeps the staged 500 while the server and local
        // cache keep 250 and 450.
        Assert.Contains("ALERT Error: Unable to save pricing.", page);
        Assert.Contains("Rs 500 / 1000", page);
        Assert.Equal(450m, State.Prices.Single(p => p.PriceId == 2).RatePerUnitCount);
        Assert.Equal([250m, 450m], Local<HatcheryPriceLocal>().OrderBy(p => p.PriceId).Select(p => p.RatePerUnitCount));
    }

    [Fact]
    public void ReceivingAPaymentLowersTheBalanceAndSharesAReceipt()
    {
        ReachHome();
        var sales = Do("tap Sales");
        // Only the three farmers of hatchery 1 are listed.
        Assert.Contains("list of 3:", sales);
        Assert.DoesNotContain("Anil Rawat", sales);   // another hatchery's farmer

        var page = Do("tap Receive Payment item 1");
        // The balance is 2950 and the last transaction was 1000.
        Assert.Contains("Outstanding Balance\nRs 2950\nLast Transaction\n", page);
        Assert.Contains("\nRs 1000\n", page);
        Assert.Contains("ALERT Validation: Enter valid receive amount", Do("type Receive Amount 0", "tap Save"));
        // 2950.01 is over the balance by one paisa and is refused.
        Assert.Contains("ALERT Validation: Payment should not be greater than Outstanding Balance", Do("type Receive Amount 2950.01", "tap Save"));
        // With UPI chosen, the save is refused until a reference number is given.
        Assert.Contains("ALERT Validation: Reference Number is required for non-cash payments", Do("type Receive Amount 950", "pick Payment Mode UPI", "tap Save"));
        // None of the refused attempts added a payment on the server.
        Assert.Equal(3, State.Payments.Count);

        page = Do("type Reference Number UPI777", "tap Save");
        // 2950 - 950 leaves 2000.
        Assert.Contains("ALERT Success: Payment saved. New Balance: Rs 2000", page);
        Assert.Contains("Outstanding Balance\nRs 2000\n", page);
        Assert.Contains("\nRs 950\n", page);
        var paid = State.Payments[^1];
        // SaleOrderId is null: the payment is taken against the farmer's balance, not an order.
        Assert.Equal((1, null, 950m, "UPI", "UPI777"), (paid.FarmerId, paid.SaleOrderId, paid.Amount, paid.PaymentMode, paid.ReferenceNumber));
        Assert.Equal(2000m, State.Balance(1));

        // The receipt is saved under AppData/Receipts, named by transaction id, and shared from a
        // copy in Cache.
        var receipt = Path.Combine(DataFolder, "AppData", "Receipts", $"PaymentReceipt_{paid.TransactionId}.pdf");
        Assert.Contains($"SHARE PaymentReceipt_{paid.TransactionId}.pdf -> {Path.Combine(DataFolder, "Cache", $"PaymentReceipt_{paid.TransactionId}.pdf")}", page);
        var pdf = File.ReadAllBytes(receipt);
        AssertOnePagePdf(pdf);
        // The Hindi labels need the shipped Rajdhani fonts; the default typeface has no Devanagari.
        var text = Encoding.Latin1.GetString(pdf);
        Assert.Contains("+Rajdhani-Regular", text);
        Assert.Contains("+Rajdhani-SemiBold", text);
    }

    [Fact]
    public void PaymentsTheServerRefusesOrAZeroBalanceLeaveNoReceipt()
    {
        ReachHome();
        Do("tap Sales", "tap Receive Payment item 1");
        // Another payment reaches the server after the page loaded: the balance is now 950.
        State.Payments.Add(new Payment(9, 1, null, DateTime.UtcNow, 2000, "Cash", null, null));

        // 1000 is over the 950 now outstanding on the server, so the save fails and the Save
        // button stays at #3.
        var page = Do("type Receive Amount 1000", "tap Save");
        Assert.Contains("ALERT Error: Unable to save payment", page);
        Assert.Contains("#3 button Save\n", page);
        // A refused payment writes no receipt, not even the folder.
        Assert.False(Directory.Exists(Path.Combine(DataFolder, "AppData", "Receipts")));

        // A reference typed for UPI is not sent once the mode is back to Cash.
        page = Do("pick Payment Mode UPI", "type Reference Number R1", "pick Payment Mode Cash", "type Receive Amount 500", "tap Save");
        // 950 - 500 leaves 450.
        Assert.Contains("New Balance: Rs 450", page);
        Assert.Equal((500m, "Cash", null), (State.Payments[^1].Amount, State.Payments[^1].PaymentMode, State.Payments[^1].ReferenceNumber));

        // The third farmer owes nothing, so the page refuses any amount.
        page = Do("back", "tap Receive Payment item 3", "type Receive Amount 10", "tap Save");
        Assert.Contains("Outstanding Balance\nRs 0\n", page);
        Assert.Contains("ALERT Validation: Outstanding balance is 0. Cannot receive money.", page);
        // Three payments existed at the start, plus the one planted above and the 500 cash
        // payment, make five.
        Assert.Equal(5, State.Payments.Count);
    }

    [Fact]
    public void PurchaseHistoryListsOrdersInTheRangeWithTheirDetails()
    {
        ReachHome();
        // This adds a UPI payment against order 1 dated 40 days back, so that order's details
        // later show both Cash and UPI.
        State.Payments.Add(new Payment(9, 1, 1, DateTime.UtcNow.AddDays(-40), 500, "UPI", "U9", null));
        var page = Do("tap Sales", "tap Purchase History item 1");
        Assert.Contains($"Ramesh Kumar\n9876543210\n", page);
        // The default range holds only order 2.
        Assert.Contains($"list of 1:\nitem 1:\n  Order #2\n  Rs 2,500.00\n  {OrderDate(2)}\n", page);

        page = Do("tap View Details item 1");
        Assert.Contains($"Order #2  —  {OrderDate(2)}\n", page);
        // Order 2's lines are 4 × 250 = 1,000 and 3,000 × 0.50 = 1,500, which total 2,500.
        Assert.Contains("Rohu\nBroodstock\n4\n250.00\n1,000.00\nCatla\nFry Production\n3,000\n0.50\n1,500.00\nTotal\nRs 2,500.00\nPayment Status\nOn Credit", page);

        // Tomorrow as From is after Up To and is refused.
        page = Do("tap Close", "date #1 " + Day(-1), "tap Apply");
        Assert.Contains("ALERT Validation: 'From' date cannot be after 'Up To' date.", page);

        // Starting 60 days back brings in order 1, listed after the newer order 2.
        page = Do("date #1 " + Day(60), "tap Apply");
        Assert.Contains($"list of 2:\nitem 1:\n  Order #2\n  Rs 2,500.00\n  {OrderDate(2)}\n  #5 button View Details\nitem 2:\n  Order #1\n  Rs 3,450.00", page);
        page = Do("tap View Details item 2");
        // Order 1's lines are 5,000 × 0.45 = 2,250 and 1,000 × 1.20 = 1,200, which total 3,450.
        Assert.Contains("Rohu\nFry Production\n5,000\n0.45\n2,250.00\nCatla\nFingerling Production\n1,000\n1.20\n1,200.00\nTotal\nRs 3,450.00\nPaid (Cash, UPI)\nRs 2,500.00", page);

        // Starting 5 days back excludes both orders.
        page = Do("tap Close", "date #1 " + Day(5), "tap Apply");
        Assert.Contains("list of 0:", page);
    }

    [Fact]
    public void AnOfflineSessionIsToldSalesNeedTheServer()
    {
        ReachHome();
        Restart();
        Do("type 6-digit MPIN 123456", "tap Login with MPIN");
        var page = Do("tap Sales");
        // After a restart and an MPIN sign-in, the sales page reports offline and lists no
        // farmers.
        Assert.Contains("Farmers\nYou are offline. Connect to the internet and try again.\nlist of 0:", page);
    }

    [Fact]
    public void PaymentDetailsShowTheBalanceAndThePaymentsInTheRange()
    {
        ReachHome();
        var page = Do("tap Sales", "tap Purchase History item 1", "tap Payment Details");
        // The default range shows one payment.
        Assert.Contains("Outstanding Balance\n₹ 2,950.00\nlist of 1:\nitem 1:\n", page);
        Assert.Contains("₹ 1,000.00\n  UPI\n  Ref: UPI20481", page);

        page = Do("date #1 " + Day(60), "tap Apply");
        Assert.Contains("list of 2:", page);
        // Widening to 60 days adds the 2,000 cash payment, which is the last line on the page.
        Assert.EndsWith("₹ 2,000.00\n  Cash\n", page);   // no reference line for cash

        Assert.Contains("'From' date cannot be after 'Up To' date.", Do("date #1 " + Day(-1), "tap Apply"));
        // The balance does not depend on the range: it stays 2,950 while no payment falls in it.
        Assert.Contains("Outstanding Balance\n₹ 2,950.00\nlist of 0:", Do("date #1 " + Day(2), "tap Apply"));
    }

    [Fact]
    public async Task ReceiptsAreWrittenListedNewestFirstAndShared()
    {
        var sale = await PdfReceiptService.GenerateSaleReceiptAsync(new SaleReceiptDto
        {
            SaleOrderId = 7, SaleDate = DateTime.Today, FarmerName = "Ramesh Kumar", FarmerCode = "F001",
            Items = [new SaleReceiptItemDto { SpeciesName = "Rohu", StageName = "Fry Production", Quantity = 5000, RatePerUnitCount = 450, UnitCount = 1000, Amount = 2250 }],
            TotalAmount = 2250, PaymentMode = "Cash", ReceivedAmount = 2000, Balance = 250, HatcheryName = "Green Valley Fish Seed Hatchery",
        });
        AssertOnePagePdf(sale);
        // The path returned here is the saved file, matched later against the listing.
        var salePath = await PdfReceiptService.SharePdfAsync("SaleReceipt_7.pdf", sale);
        // The pause gives the second receipt a clearly later write time so newest-first order is
        // fixed.
        Thread.Sleep(50);
        var payment = await PdfReceiptService.GeneratePaymentReceiptAsync(new PaymentReceiptDto { TransactionId = 8, FarmerName = "Sita Devi", AmountPaid = 100 });
        await PdfReceiptService.SharePdfAsync("PaymentReceipt_8.pdf", payment);

        var saved = PdfReceiptService.GetSavedReceipts();
        // The payment receipt, written last, is listed first.
        Assert.Equal([("PaymentReceipt_8.pdf", "Payment Receipt"), ("SaleReceipt_7.pdf", "Sale Receipt")], saved.Select(r => (r.FileName, r.TypeLabel)));
        Assert.Equal(sale, File.ReadAllBytes(saved[1].FullPath));
        Assert.Equal(salePath, saved[1].FullPath);

        var cached = Path.Combine(DataFolder, "Cache", "SaleReceipt_7.pdf");
        // The cached copy is removed so that opening must copy it again from the saved file.
        File.Delete(cached);
        await PdfReceiptService.OpenSavedReceiptAsync(salePath);
        // A file that does not exist produces no share entry.
        await PdfReceiptService.OpenSavedReceiptAsync(Path.Combine(DataFolder, "AppData", "Receipts", "Gone.pdf"));
        // "show" renders the current output without acting, exposing the share lines from the
        // calls above.
        var shared = Do("show");
        Assert.Contains($"SHARE SaleReceipt_7.pdf -> {cached}", shared);
        Assert.DoesNotContain("Gone.pdf", shared);
        Assert.Equal(sale, File.ReadAllBytes(cached));
    }
}
