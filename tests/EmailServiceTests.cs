/*
 * Drives EmailServicecs against a real SMTP server on a free loopback port, with the test class
 * itself as the server's message store, so each received mail lands in received and each login in
 * logins. The constructor seeds a client with email and e-receipt settings plus a logo resource.
 * xUnit builds a new instance per test, so each test gets its own server and rows, and Dispose
 * cancels the token that stops the server.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using IposServices.Models;
using IposServices.Services;
using Microsoft.AspNetCore.Http;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace IposServices.Tests
{
    /// <summary>Runs each test against an SMTP server on localhost that keeps what it receives.</summary>
    public class EmailServiceTests : MessageStore, IDisposable
    {
        private const string ReceiptXml = "<receipt><customer><IDType>01</IDType><ID>buyer@example.com</ID></customer><text>MILK 1.20?&lt;b&gt;**1***</text></receipt>";
        /// <summary>
        /// Folder the tests read archived uploads back from, under each upload's file name.
        /// </summary>
        private static readonly string ArchiveFolder = Path.GetFullPath(@"C:\EVLEDEX\Receipts");

        private readonly List<MimeMessage> received = new();
        private readonly List<string> logins = new();
        private readonly CancellationTokenSource stop = new();
        private readonly UnitOfWork unitOfWork = new();
        private readonly EmailServicecs service;
        private readonly Clients client;

        public EmailServiceTests()
        {
            // Binding port 0 makes the system pick a free port, and the listener stops right away
            // so the SMTP server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var options = new SmtpServerOptionsBuilder().ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).AllowUnsecureAuthentication()).Build();
            var services = new ServiceProvider();
            services.Add(this);
            // Accepts every login and records it as user:password, so a test can check which
            // credentials the service sent.
            services.Add(new DelegatingUserAuthenticator((user, password) => { logins.Add(user + ":" + password); return true; }));
            // Not awaited: the server keeps running in the background until Dispose cancels stop.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);

            client = new Clients(unitOfWork) { Code = "C1" };
            // The logo is linked through ResourceId, not a text value, and the first test expects
            // these three bytes inline.
            var logo = new Resources(unitOfWork) { ResourceIcon = [1, 2, 3] };
            AddSetting("Email", "SmtpHost", "127.0.0.1");
            AddSetting("Email", "SmtpPort", port.ToString());
            AddSetting("Email", "SmtpUser", "till");
            AddSetting("Email", "SmtpPassword", "unused");
            AddSetting("Email", "ConnectorAppPassword", "app-secret");
            AddSetting("Email", "DefaultSender", "shop@example.com");
            AddSetting("Email", "SmtpSecureOption", "None");
            AddSetting("eReceipt", "SendHtmlReceipt", "true");
            AddSetting("eReceipt", "EmailHeaderText", "Thank you");
            AddSetting("eReceipt", "EmailSubject", "Receipt 42");
            new ClientCustomizations(unitOfWork) { ClientId = client, CustomizationName = "eReceipt", CustomizationAttribute = "EmailLogoPath", ResourceId = logo };
            service = new EmailServicecs(unitOfWork);
        }

        private void AddSetting(string name, string attribute, string value) =>
            new ClientCustomizations(unitOfWork) { ClientId = client, CustomizationName = name, CustomizationAttribute = attribute, CustomizationValue = value };

        /// <summary>
        /// Called by the server for each accepted mail; it parses the raw bytes into a MimeMessage
        /// and answers OK, so the send succeeds.
        /// </summary>
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            received.Add(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
            return Task.FromResult(SmtpResponse.Ok);
        }

        public void Dispose() => stop.Cancel();

        /// <summary>
        /// Uses the name as both form field and file name; this method hides System.IO.File, so the
        /// file reads below spell out the namespace.
        /// </summary>
        private static FormFile File(string name, string content)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(content);
            return new FormFile(new MemoryStream(bytes), 0, bytes.Length, name, name);
        }

        [Fact]
        public async Task SendReceiptAsync_MailsTheReceiptToTheXmlCustomerAndArchivesBothFiles()
        {
            // A fresh name keeps files archived by earlier runs from satisfying the archive
            // checks.
            string name = Guid.NewGuid().ToString("N");

            await service.SendReceiptAsync("C1", new EmailDto { XmlFile = File(name + ".xml", ReceiptXml), PdfFile = File(name + ".pdf", "%PDF-1.4") });

            var message = Assert.Single(received);
            Assert.Equal("buyer@example.com", message.To.Mailboxes.Single().Address);
            Assert.Equal("shop@example.com", message.From.Mailboxes.Single().Address);
            Assert.Equal("Receipt 42", message.Subject);
            Assert.Contains("Thank you", message.HtmlBody);
            // The receipt text is expected in the HTML with the question mark shown as a space,
            // the escaped tag still escaped, and the next tag right after **1.
            Assert.Contains("MILK 1.20 &lt;b&gt;**1<", message.HtmlBody);
            Assert.Contains("src=\"cid:logo\"", message.HtmlBody);
            var logo = new MemoryStream();
            ((MimePart)message.BodyParts.Single(p => p.ContentId == "logo")).Content.DecodeTo(logo);
            Assert.Equal(new byte[] { 1, 2, 3 }, logo.ToArray());
            // Only the PDF is attached; the XML supplies the recipient but is not sent.
            Assert.Equal(name + ".pdf", Assert.Single(message.Attachments).ContentDisposition.FileName);
            // The single login pairs SmtpUser with ConnectorAppPassword, not SmtpPassword.
            Assert.Equal(new[] { "till:app-secret" }, logins);
            Assert.Equal("%PDF-1.4", await System.IO.File.ReadAllTextAsync(Path.Combine(ArchiveFolder, name + ".pdf")));
            Assert.Equal(ReceiptXml, await System.IO.File.ReadAllTextAsync(Path.Combine(ArchiveFolder, name + ".xml")));
        }

        [Theory]
        [InlineData("TLS")]
        [InlineData("99")]
        public async Task SendReceiptAsync_KeepsAutoForASecureOptionThatNamesNoOption(string value)
        {
            // The rows live in memory, so changing this one in place is seen by the send below.
            unitOfWork.Query<ClientCustomizations>().Single(c => c.CustomizationAttribute == "SmtpSecureOption").CustomizationValue = value;
            var log = new StringWriter();
            var console = Console.Out;
            // The test reads the chosen option from the service's console output; finally restores
            // the real writer even if the send throws.
            Console.SetOut(log);
            try
            {
                await service.SendReceiptAsync("C1", new EmailDto { XmlFile = File(Guid.NewGuid() + ".xml", ReceiptXml) });
            }
            finally
            {
                Console.SetOut(console);
            }

            // Neither a word that names no option nor an undefined number is expected to move the
            // option off Auto.
            Assert.Contains("SecureOption: Auto;", log.ToString());
        }

        [Fact]
        public async Task SendReceiptAsync_StopsForAnUnknownClientOrAnXmlWithNoEmailCustomer()
        {
            // Changing IDType from 01 to 02 is enough for the XML to yield no recipient.
            var xml = File("r.xml", ReceiptXml.Replace("<IDType>01", "<IDType>02"));

            // The unknown client code fails with its own message even though the XML is also
            // unusable, and no mail reaches the server.
            Assert.Equal("Client not found", (await Assert.ThrowsAsync<Exception>(() => service.SendReceiptAsync("C2", new EmailDto { XmlFile = xml }))).Message);
            Assert.Equal("Email not found in XML", (await Assert.ThrowsAsync<Exception>(() => service.SendReceiptAsync("C1", new EmailDto { XmlFile = xml }))).Message);
            Assert.Empty(received);
        }

        [Fact]
        public async Task SavePdfAndXml_RefusesANameOutsideTheArchiveFolder()
        {
            // ThrowsAsync requires exactly InvalidOperationException, so the name check has to
            // fail before the null XML argument is used.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.SavePdfAndXml(File("../outside.pdf", "%PDF"), null!));
        }

        [Fact]
        public async Task GetStoreSetupParameterValue_FindsByNameAndAttributeElseGivesTheDefault()
        {
            new StoreSetup(unitOfWork) { ParameterName = "Currency", ParameterAttribute = "Main", ParameterValue = "EUR" };
            new StoreSetup(unitOfWork) { ParameterName = "Currency", ParameterAttribute = "Second", ParameterValue = "BGN" };

            // The attribute picks between rows that share a name; without one the test expects the
            // Main row's value, and an unmatched attribute gives the default.
            Assert.Equal("BGN", await service.GetStoreSetupParameterValue("Currency", "none", "Second"));
            Assert.Equal("EUR", await service.GetStoreSetupParameterValue("Currency", "none"));
            Assert.Equal("none", await service.GetStoreSetupParameterValue("Currency", "none", "Third"));
        }
    }
}
