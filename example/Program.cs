/*
 * Seeds an in-memory unit of work with one client's email and e-receipt settings, voucher
 * generators and card promotions, then prints the discount types built from them, one type fetched
 * by id and a store setup value. Last, it sends a receipt built from the XML and optional PDF
 * paths given as the first two arguments, and exits with 0 on success or 1 with the message when
 * the send throws.
 */
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using IposServices.Models;
using IposServices.Services;
using Microsoft.AspNetCore.Http;

// The caller's part: a unit of work that holds the rows the jobs read, as the database would.
var unitOfWork = new UnitOfWork();
// Each settings row below points at this client, and the send looks the client up by this same
// code, SHOP1.
var client = new Clients(unitOfWork) { Code = "SHOP1" };
foreach (var (name, attribute, value) in new[]
{
    ("Email", "SmtpHost", "localhost"),
    ("Email", "SmtpPort", "2525"),
    ("Email", "SmtpSecureOption", "None"),
    ("Email", "DefaultSender", "shop@example.com"),
    ("Email", "DisplayNameFrom", "Example Shop"),
    ("eReceipt", "SendHtmlReceipt", "true"),
    ("eReceipt", "EmailHeaderText", "Thank you for your purchase"),
    ("eReceipt", "EmailBodyText", "Your receipt is below."),
    ("eReceipt", "EmailFooterText", "See you again soon."),
    ("eReceipt", "EmailSupport", "Questions? support@example.com"),
    ("eReceipt", "EmailSubject", "Your e-receipt from Example Shop"),
    ("eReceipt", "EmailPrimaryColor", "#2e7d32"),
})
{
    // Creating a row with the unit of work is what makes it visible to the services' queries; no
    // other step registers it.
    new ClientCustomizations(unitOfWork) { ClientId = client, CustomizationName = name, CustomizationAttribute = attribute, CustomizationValue = value };
}

// Only this generator is enabled; the birthday one keeps the default false.
new VoucherGenerators(unitOfWork) { VoucherGeneratorId = 1, Code = "GIFT50", Name = "Gift voucher 50", CategoryCode = "GIFT", IsEnabled = true };
new VoucherGenerators(unitOfWork) { VoucherGeneratorId = 2, Code = "BDAY", Name = "Birthday voucher", CategoryCode = "LOYALTY" };
var store = new Stores(unitOfWork) { StoreId = 1 };
// Promotions are given a card type because the service tests expect promotions without one to be
// left out of the list.
var card = new CardTypes(unitOfWork);
DateTime today = DateTime.Now.Date;
var cardPromotion = new Promotions(unitOfWork) { PromotionId = 7, CardTypeId = card, Code = "CARD10", Name = "Card holders -10%", EffectCategory = "DISCOUNT" };
// Runs from a week ago to three weeks ahead, so it is current today, while the summer promotion
// ended a month ago.
new PromotionStores(unitOfWork) { PromotionId = cardPromotion, StoreId = store, StartDate = today.AddDays(-7), EndDate = today.AddDays(21), IsEnabled = true };
var pastPromotion = new Promotions(unitOfWork) { PromotionId = 8, CardTypeId = card, Code = "SUMMER", Name = "Summer sale", EffectCategory = "DISCOUNT" };
new PromotionStores(unitOfWork) { PromotionId = pastPromotion, StoreId = store, StartDate = today.AddMonths(-2), EndDate = today.AddMonths(-1), IsEnabled = true };
new StoreSetup(unitOfWork) { ParameterName = "StoreName", ParameterValue = "Example Shop" };

var discountTypeService = new DiscountTypeService(unitOfWork);
foreach (var discountType in await discountTypeService.GetListAsync(new()))
{
    Console.WriteLine($"{discountType.DiscountTypeId}\t{discountType.Code}\t{discountType.Name}\t{discountType.CategoryCode}\tenabled: {discountType.IsEnabled}");
}
// A promotion is looked up as "P" followed by its PromotionId, the id form the service tests
// expect.
Console.WriteLine($"Discount type P7: {(await discountTypeService.GetAsync("P7")).Name}");

var emailService = new EmailServicecs(unitOfWork);
// The second argument is what comes back when no row matches.
Console.WriteLine($"Store setup StoreName: {await emailService.GetStoreSetupParameterValue("StoreName", "(not set)")}");

// The till uploads the receipt XML and, when there is one, its PDF.
static FormFile? Upload(string? path) =>
    path == null ? null : new FormFile(File.OpenRead(path), 0, new FileInfo(path).Length, "file", Path.GetFileName(path));

try
{
    // A missing argument gives a null file, so running with no arguments sends a DTO without XML.
    await emailService.SendReceiptAsync("SHOP1", new EmailDto { XmlFile = Upload(args.ElementAtOrDefault(0)), PdfFile = Upload(args.ElementAtOrDefault(1)) });
    Console.WriteLine("e-receipt sent");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"e-receipt not sent: {ex.Message}");
    return 1;
}
