/*
 * Carries the uploaded receipt XML and optional PDF for sending.
 */
using Microsoft.AspNetCore.Http;

namespace IposServices.Models
{
    public class EmailDto
    {
        public IFormFile? XmlFile { get; set; }

        public IFormFile? PdfFile { get; set; }
    }
}
