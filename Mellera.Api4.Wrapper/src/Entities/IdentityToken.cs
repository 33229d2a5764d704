/*
 * Maps three claims of an identity token, among them the standard "sub" claim, which is read as a
 * Guid into Subject.
 */
using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class IdentityToken
    {
        [JsonPropertyName("web_url_api")]
        public string WebUrlApi { get; set; }
        [JsonPropertyName("locale")]
        public string Locale { get; set; }
		[JsonPropertyName("sub")]
        public Guid Subject { get; set; }
	}
}
