// Stand-in for the Elvavex framework's mails: mail texts stored per site and UUID as files, and
// messages delivered as .eml files into the mail folder named by the host's settings.
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Elvavex.Core;
using Elvavex.Persistency;

namespace Elvavex.Web.Mails
{
    public interface IMailConfig
    {
        string UUID { get; set; }
        string SiteName { get; set; }
        string RecipientAddresses { get; set; }
        string Subject { get; set; }
        string Text { get; set; }
    }

    public class MailConfig : IMailConfig, IFileContent
    {
        public string UUID { get; set; } = "";
        public string SiteName { get; set; } = "";
        public string RecipientAddresses { get; set; } = "";
        public string Subject { get; set; } = "";
        /// <summary>The HTML text; {Property} is filled from the model, {Property:url} URL-encoded for links.</summary>
        public string Text { get; set; } = "";
        [JsonIgnore] public bool IsDummy { get; set; } = true;
        [JsonIgnore] public string FileKey => $"{SiteName}.{UUID}";
    }

    public class MessageService(ElvavexOptions options)
    {
        /// <summary>Fills the message from model (then user) and writes it to the mail folder.</summary>
        public async Task SendMessage(IMailConfig msg, object model, object user)
        {
            string fill(string text) => Regex.Replace(text ?? "", @"\{(\w+)(:url)?\}", m =>
            {
                var source = new[] { model, user }.FirstOrDefault(o => o?.GetType().GetProperty(m.Groups[1].Value) != null);
                if (source == null) return m.Value;
                var value = Convert.ToString(source.GetType().GetProperty(m.Groups[1].Value)!.GetValue(source)) ?? "";
                return m.Groups[2].Success ? Uri.EscapeDataString(value) : value;
            });
            Directory.CreateDirectory(options.MailFolder);
            var path = Path.Combine(options.MailFolder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml");
            await File.WriteAllTextAsync(path,
                $"To: {msg.RecipientAddresses}\r\nSubject: {fill(msg.Subject)}\r\nContent-Type: text/html; charset=utf-8\r\n\r\n{fill(msg.Text)}\r\n");
        }
    }
}
