/*
 * Sends a customer's e-receipt by email and then archives the uploaded files. SendReceiptAsync
 * finds the client by code, and ReadEmailSettingsAsync loads that client's SMTP and template
 * settings into instance fields. The customer address is taken from the uploaded XML, and
 * BuildReceiptTemplateAsync fills an HTML template from those fields. The logo is embedded, the
 * PDF attached, and the message sent through MailKit before SavePdfAndXml copies both files to a
 * local folder. The fields are set again on each call, so the settings must be read before the
 * template is built. The CRUD interface members throw NotSupportedException.
 */
using IposServices.Interfaces;
using IposServices.Models;
using IposServices.Models.InterfaceModels;
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.AspNetCore.Http;
using System.Xml.Linq;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;


namespace IposServices.Services
{
    public class EmailServicecs : BaseService, ICruService<EmailDto, string, DateListFilter>
    {
        /// <summary>
        /// These fields are filled by ReadEmailSettingsAsync for the client of the current
        /// SendReceiptAsync call; text settings with no customization record stay null.
        /// </summary>
        private string smtpUserName;
        private string smtpPassword;
        private string smtpServer;
        private string smtpDefaultSender;
        private string smtpDisplayNameFrom;
        private string smtpSecureOption;
        private string smtpConnectorAppPassword;
        private int smtpPort;
        private bool smtpCheckCertificateRevocation;
        private bool SendHtmlReceipt;
        private string EmailLogo;
        private string EmailHeaderText;
        private string EmailBodyText;
        private string EmailFooterText;
        private string EmailPrimaryColor;
        private string EmailSupport;
        private string EmailSubject;

        /// <summary>
        /// SavePdfAndXml creates this folder when it is missing, and GetArchiveFilePath keeps every
        /// archived path inside it.
        /// </summary>
        private string folderPath = @"C:\EVLEDEX\Receipts";

        public EmailServicecs(UnitOfWork unitOfWork) : base(unitOfWork) { }

        //setting

        public async Task InitializeAsync()
        {

        }

        /// <summary>
        /// Each setting is a separate query. Convert turns a missing setting into 0 for the port
        /// and false for the flags. A port value that isn't numeric throws FormatException before
        /// anything is sent.
        /// </summary>
        private async Task ReadEmailSettingsAsync(Clients clientId)
        {
            //smtp
            smtpUserName = await GetClientSetting(clientId, "Email", "SmtpUser");
            smtpPassword = await GetClientSetting(clientId, "Email", "SmtpPassword");
            smtpServer = await GetClientSetting(clientId, "Email", "SmtpHost");
            smtpPort = Convert.ToInt32(await GetClientSetting(clientId, "Email", "SmtpPort"));
            smtpDefaultSender = await GetClientSetting(clientId, "Email", "DefaultSender");
            smtpDisplayNameFrom = await GetClientSetting(clientId, "Email", "DisplayNameFrom");
            smtpSecureOption = await GetClientSetting(clientId, "Email", "SmtpSecureOption");
            smtpCheckCertificateRevocation = Convert.ToBoolean(await GetClientSetting(clientId, "Email", "SmtpCheckCertificateRevocation"));
            smtpConnectorAppPassword = await GetClientSetting(clientId, "Email", "ConnectorAppPassword");

            //Receipt template
            SendHtmlReceipt = Convert.ToBoolean(await GetClientSetting(clientId, "eReceipt", "SendHtmlReceipt"));
            // When the customization record links a resource, this holds a PNG data URI instead of
            // a path, and SendReceiptAsync decodes it.
            EmailLogo = await GetClientSetting(clientId, "eReceipt", "EmailLogoPath");
            EmailHeaderText = await GetClientSetting(clientId, "eReceipt", "EmailHeaderText");
            EmailBodyText = await GetClientSetting(clientId, "eReceipt", "EmailBodyText");
            EmailFooterText = await GetClientSetting(clientId, "eReceipt", "EmailFooterText");
            EmailSupport = await GetClientSetting(clientId, "eReceipt", "EmailSupport");
            EmailSubject = await GetClientSetting(clientId, "eReceipt", "EmailSubject");
            EmailPrimaryColor = await GetClientSetting(clientId, "eReceipt", "EmailPrimaryColor");

        }



        // Interface methods

        public Task<EmailDto> CreateUpdateAsync(EmailDto input)
        {
            // The email service only sends; none of the create, read or list operations are
            // offered.
            throw new NotSupportedException();
        }

        public Task<EmailDto> GetAsync(string id)
        {
            throw new NotSupportedException();
        }

        public Task<List<EmailDto>> GetListAsync(DateListFilter input)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// With an attribute given, a row must match both name and attribute; without one, the
        /// first row with that name wins whatever its attribute. A missing row or a null value
        /// returns defaultValue.
        /// </summary>
        public async Task<string> GetStoreSetupParameterValue(string parameterName, string defaultValue, string parameterAttribute = "")
        {

            StoreSetup? parameter;

            // Check if parameterAttribute is provided
            if (!string.IsNullOrEmpty(parameterAttribute))
            {
                parameter = await unitOfWork.Query<StoreSetup>()
                    .FirstOrDefaultAsync(o => o.ParameterName == parameterName && o.ParameterAttribute == parameterAttribute);
            }
            else
            {
                parameter = await unitOfWork.Query<StoreSetup>()
                    .FirstOrDefaultAsync(o => o.ParameterName == parameterName);
            }

            // Return the default value if no result is found
            return parameter?.ParameterValue ?? defaultValue;
        }

        /// <summary>
        /// Matching follows the same rule as GetStoreSetupParameterValue, scoped to one client. A
        /// linked resource takes priority over CustomizationValue, and no record gives null.
        /// </summary>
        private async Task<string> GetClientSetting(Clients clientId, string customizationName, string customizationAttribute = "")
        {
            ClientCustomizations? parameter;

            if (!string.IsNullOrEmpty(customizationAttribute))
            {
                parameter = await unitOfWork.Query<ClientCustomizations>()
                    .FirstOrDefaultAsync(o => o.ClientId == clientId && o.CustomizationName == customizationName && o.CustomizationAttribute == customizationAttribute);
            }
            else
            {
                parameter = await unitOfWork.Query<ClientCustomizations>()
                    .FirstOrDefaultAsync(o => o.ClientId == clientId && o.CustomizationName == customizationName);
            }

            if (parameter?.ResourceId != null)
            {

                // The resource icon bytes are wrapped as a data URI whose MIME type is always
                // image/png.
                string base64Image = Convert.ToBase64String(parameter.ResourceId.ResourceIcon);

                return $"data:image/png;base64,{base64Image}";


            }

            return parameter?.CustomizationValue;
        }


        /// <summary>
        /// Steps run in order: client lookup, settings, XML address, template, logo, PDF
        /// attachment, send, archive. Any thrown step stops everything after it.
        /// </summary>
        public async Task SendReceiptAsync(string clientCode, EmailDto emailDto)
        {
            Clients? clientId = await GetClientByCode(clientCode);

            if (clientId == null)
                throw new Exception("Client not found");

            await ReadEmailSettingsAsync(clientId);

            string? customerEmail = null;
            var xmlContent = "";

            // Without an XML file, xmlContent stays empty and customerEmail stays null, so the
            // check below throws.
            if (emailDto.XmlFile != null)
            {
                using var reader = new StreamReader(emailDto.XmlFile.OpenReadStream(), Encoding.UTF8);

                xmlContent = await reader.ReadToEndAsync();

                // A parse failure, including a document with no root, is only logged here; it then
                // surfaces as the "Email not found in XML" exception.
                try
                {
                    var doc = XDocument.Parse(xmlContent);
                    var customer = doc.Root.Element("customer");
                    if (customer != null)
                    {
                        var idType = customer.Element("IDType")?.Value;
                        // Any other IDType leaves customerEmail null, so the send stops at the
                        // check below.
                        if (idType == "01") // 01 = Email
                        {
                            customerEmail = customer.Element("ID")?.Value;
                        }
                    }
                }
                catch
                {
                    LogHelper.LogError("Failed to parse XML or extract email");
                }
            }

            if (string.IsNullOrEmpty(customerEmail))
                throw new Exception("Email not found in XML");

          

            var message = new MimeMessage();

            // The display name comes from its own setting; the address falls back to the SMTP user
            // name when no default sender is set.
            var sender = !string.IsNullOrEmpty(smtpDefaultSender) ? smtpDefaultSender : smtpUserName;

            message.From.Add(new MailboxAddress(smtpDisplayNameFrom, sender));
            // MailboxAddress.Parse throws on a malformed address, before any connection is made.
            message.To.Add(MailboxAddress.Parse(customerEmail));
            message.Subject = string.IsNullOrEmpty(EmailSubject) ? "Your e-Receipt" : EmailSubject;

            // 📧 HTML Body
            var builder = new BodyBuilder();


            // The template still contains {{LOGO_URL}} at this point; it is filled only after the
            // logo is resolved.
            string htmlBody = await BuildReceiptTemplateAsync(xmlContent, "Receipt.html");

            string? logoCid = null;

            if (!string.IsNullOrEmpty(EmailLogo))
            {
                byte[] imageBytes;

                // A data URI comes from GetClientSetting's resource branch, and the text after its
                // first comma is the base64 data. Any other value is read as a file path.
                if (EmailLogo.StartsWith("data:image"))
                {
                    imageBytes = Convert.FromBase64String(EmailLogo.Split(',')[1]);
                }
                else
                {
                    imageBytes = await File.ReadAllBytesAsync(EmailLogo);
                }

                var logo = builder.LinkedResources.Add("logo.png", imageBytes);
                logo.ContentId = "logo";
                logoCid = logo.ContentId;
            }

            // With a logo this becomes "cid:logo", pointing at the linked resource. Without one it
            // becomes just "cid:".
            htmlBody = htmlBody.Replace("{{LOGO_URL}}", "cid:" + logoCid);

            builder.HtmlBody = htmlBody;

            // 📎 Attach PDF
            if (emailDto.PdfFile != null && emailDto.PdfFile.Length > 0)
            {
                // The uploaded PDF is opened here and again by SavePdfAndXml; the XML file is
                // likewise read twice.
                using var stream = emailDto.PdfFile.OpenReadStream();
                builder.Attachments.Add(emailDto.PdfFile.FileName, stream);
            }

            message.Body = builder.ToMessageBody();

            using var client = new SmtpClient();

            try
            {
                // ✅ Зареждаме SecureSocketOptions от Setup
                SecureSocketOptions secureOption = SecureSocketOptions.Auto;
                // An empty setting leaves Auto, which lets MailKit choose TLS from the port and
                // what the server offers.
                if (!string.IsNullOrEmpty(smtpSecureOption))
                {
                    // A value that cannot be parsed, or that names no defined option, keeps Auto.
                    if (Enum.TryParse(smtpSecureOption, true, out SecureSocketOptions parsedOption) && Enum.IsDefined(parsedOption))
                        secureOption = parsedOption;
                }

                // ✅ Зареждаме чекването за сертификат
                client.CheckCertificateRevocation = smtpCheckCertificateRevocation;

                // ✅ Connect
                
                LogHelper.LogInfo($"Connecting to SMTP using settings: Server={smtpServer}; Port={smtpPort}; User={smtpUserName}; DefaultSender: {smtpDefaultSender}SecureOption: {secureOption}; CheckCertificateRevocation={smtpCheckCertificateRevocation}");
                // Port 0 reaches here when the port setting is missing.
                await client.ConnectAsync(smtpServer, smtpPort, secureOption);
                LogHelper.LogInfo("SMTP SERVER CONNECTION SUCCESSFULL");
                // Without a user name the message is sent unauthenticated. With one, the password
                // used is the ConnectorAppPassword setting.
                if (!string.IsNullOrEmpty(smtpUserName))

                    await client.AuthenticateAsync(smtpUserName, smtpConnectorAppPassword);



                await client.SendAsync(message);
                await client.DisconnectAsync(true);

                LogHelper.LogInfo("Email sent successfully");


                // Archiving runs only after a successful send. An error here is also caught below
                // and logged as a connection failure, although the message has already gone out.
                await SavePdfAndXml(emailDto.PdfFile, emailDto.XmlFile);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("SMTP SERVER CONNECTION FAILED");
                LogHelper.LogError(ex.Message);

                // The bare throw rethrows the original exception with its stack trace.
                throw;
            }

        }

        /// <summary>
        /// A blank code throws, while an unknown code returns null, which SendReceiptAsync turns
        /// into "Client not found".
        /// </summary>
        private async Task<Clients?> GetClientByCode(string clientCode)
        {
            if(string.IsNullOrWhiteSpace(clientCode))
            throw new Exception("Client code is null or empty");
            if (unitOfWork == null)
                throw new Exception("UnitOfWork is not initialized");

            return await unitOfWork.Query<Clients>()
                .FirstOrDefaultAsync(x => x.Code == clientCode);
        }

        /// <summary>
        /// Templates are read from a Templates folder under the application's base directory; a
        /// missing file throws.
        /// </summary>
        private async Task<string> LoadTemplateAsync(string fileName)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Templates", fileName);
            return await File.ReadAllTextAsync(path);
        }

        /// <summary>
        /// Receipt text goes in only when SendHtmlReceipt is on and XML was read, and it is
        /// HTML-encoded, so "&lt;b&gt;" in a receipt shows as text. The other placeholders get the
        /// setting values unencoded, or empty strings when the settings are null.
        /// </summary>
        private async Task<string> BuildReceiptTemplateAsync(string xmlContent, string templateFile)
        {
            string html = await LoadTemplateAsync(templateFile);

            string escapedReceiptText = "";

            if (SendHtmlReceipt && !string.IsNullOrWhiteSpace(xmlContent))
            {
                try
                {
                    var doc = XDocument.Parse(xmlContent);
                    var receiptText = doc.Root?.Element("text")?.Value;

                    receiptText = CleanReceiptText(receiptText);

                    if (!string.IsNullOrWhiteSpace(receiptText))
                    {
                        escapedReceiptText = WebUtility.HtmlEncode(receiptText);
                    }
                }
                catch
                {
                    // The fallback message replaces the receipt text, and the rest of the email is
                    // still sent.
                    escapedReceiptText = "Invalid XML, the receipt cannot be displayed.";
                }
            }

            html = html.Replace("{{HEADER}}", EmailHeaderText ?? "")
                       .Replace("{{BODY}}", EmailBodyText ?? "")
                       .Replace("{{FOOTER}}", EmailFooterText ?? "")
                       .Replace("{{SUPPORT}}", EmailSupport ?? "")
                       .Replace("{{RECEIPT_TEXT}}", escapedReceiptText)
                       .Replace("{{PRIMARY_COLOR}}", EmailPrimaryColor ?? "");

            return html;
        }


        /// <summary>
        /// Every "?" becomes a space, and runs of three or more asterisks are removed.
        /// "***TOTAL?5.00***" becomes "TOTAL 5.00", while "**" is kept.
        /// </summary>
        private string CleanReceiptText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            text = text.Replace("?", " "); 

            text = Regex.Replace(text, @"\*{3,}", ""); 

            return text;
        }

        /// <summary>
        /// The full path must start with the folder plus a separator. "r1.pdf" maps to
        /// C:\EVLEDEX\Receipts\r1.pdf, while "..\x.pdf" resolves to C:\EVLEDEX\x.pdf and throws.
        /// The trailing separator also stops a sibling such as "ReceiptsOld" from matching.
        /// </summary>
        private string GetArchiveFilePath(string fileName)
        {
            string basePath = Path.GetFullPath(folderPath);
            string filePath = Path.GetFullPath(Path.Combine(basePath, fileName));
            string prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;

            if (!filePath.StartsWith(prefix, StringComparison.Ordinal))
                throw new InvalidOperationException("File name resolves outside the receipts folder.");

            return filePath;
        }

        /// <summary>
        /// Null or empty files are skipped. FileMode.Create overwrites an archived file that has
        /// the same name.
        /// </summary>
        public async Task SavePdfAndXml(IFormFile pdfFile, IFormFile xmlFile)
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // Save PDF
            if (pdfFile != null && pdfFile.Length > 0)
            {
                string filePath = GetArchiveFilePath(pdfFile.FileName);
                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    await pdfFile.CopyToAsync(stream);
                }
            }

            // Save XML
            if (xmlFile != null && xmlFile.Length > 0)
            {
                string filePath = GetArchiveFilePath(xmlFile.FileName);
                using (var stream = new FileStream(filePath, FileMode.Create))
                using (var reader = xmlFile.OpenReadStream())
                {
                    await reader.CopyToAsync(stream);
                }
            }
        }
    }
}
