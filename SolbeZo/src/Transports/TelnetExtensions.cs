/*
 * Text-level writes for TelnetClient: strings are ASCII-encoded, so characters outside ASCII
 * become '?'. WriteLine appends CrLf, and SendEscape sends the 0x03 byte ProcessQueue uses to
 * interrupt a command.
 */
namespace SolbeZo.Transports
{
    using System.Text;
    using System.Threading.Tasks;

    static class TelnetExtensions
    {
        public static Task SendEscape(this TelnetClient client) => client.Write([(byte)0x03]);

        public static Task WriteLine(this TelnetClient client, string cmd) => client.Write(cmd + TelnetControlCharacters.CrLf);
        public static Task Write(this TelnetClient client, string text)
        {
            var writeData = Encoding.ASCII.GetBytes(text.Replace("\0xFF", "\0xFF\0xFF"));
            return client.Write(writeData);
        }
    }
}
