using System.Text;

using LordeRen.Utilities;

using ZalnoRix;
using ZalnoRix.LordeRenAPI;
using LorroRo.Logging;

namespace LordeRen {
    /// <summary>
    /// Logs the user in against <c><see cref="Entrypoint.ConnectionSettings"/></c>, when the shell starts and whenever its session has ended.
    /// </summary>
    public sealed class LordeRenAuthenticator {
        /// <value>
        /// The logged-in client.
        /// </value>
        public LordeRenClient Client { get; }

        private static Logger _logger => Entrypoint.Logger;
        private static ConnectionSettings _connection_settings => Entrypoint.ConnectionSettings;

        private LordeRenAuthenticator(LordeRenClient client) {
            Client = client;
        }

        /// <summary>
        /// Asks for a username, then for the PIN where this device may use one (an empty PIN falls
        /// back to the password), else for the password. Wrong credentials start over.
        /// </summary>
        public static async Task<LordeRenAuthenticator> CreateAsync() {
            while (true) {
                Console.Write("Username: ");
                string username = ReadVisibleLine().Trim();
                if (username.Length == 0)
                    continue;

                LordeRenClient? client = null;
                bool use_password = true;

                if (await LordeRenClient.CanLoginViaPIN(_connection_settings, username)) {
                    string pin = HiddenPrompt(true, true, false, out use_password, out _);

                    if (!use_password) {
                        client = await LordeRenClient.LoginViaPIN(_connection_settings, username, pin);

                        if (client is null) {
                            await _logger.LogAsync("INFO", $"PIN login failed for '{username}'.");
                            Console.WriteLine("Incorrect PIN!\n");
                            continue;
                        }
                    }
                }

                if (use_password) {
                    string password = HiddenPrompt(false, false, false, out _, out _);
                    client = await LordeRenClient.Login(_connection_settings, username, password);

                    if (client is null) {
                        await _logger.LogAsync("INFO", $"Password login failed for '{username}'.");
                        Console.WriteLine("Incorrect username or password!\n");
                        continue;
                    }
                }

                return new LordeRenAuthenticator(client!);
            }
        }

        /// <summary>
        /// Reads a line, showing a '*' for each character typed. Piped, the characters of one line
        /// are taken as the keys, so ESC (\u001b) still cancels.
        /// </summary>
        /// <param name="pin">Takes digits only, and prompts for a PIN by default.</param>
        /// <param name="allow_password">An empty entry asks for the password instead (PIN login).</param>
        /// <param name="allow_cancel">ESC cancels the prompt, which then returns an empty string.</param>
        public static string HiddenPrompt(
            bool pin,
            bool allow_password,
            bool allow_cancel,
            out bool password_requested,
            out bool cancelled,
            string? prompt = null
        ) {
            password_requested = false;
            cancelled = false;

            prompt ??= pin
                ? allow_password ? "PIN (leave empty to use your password): " : "PIN: "
                : "Password: ";
            Console.Write(prompt);

            string? piped_line = Console.IsInputRedirected ? ShellHelper.ReadInputLine() : null;
            int piped_index = 0;
            var input = new StringBuilder();

            while (true) {
                ConsoleKeyInfo key;
                if (piped_line is null) {
                    key = Console.ReadKey(true);
                } else if (piped_index < piped_line.Length) {
                    char piped_char = piped_line[piped_index++];
                    key = new ConsoleKeyInfo(piped_char, piped_char == '\u001b' ? ConsoleKey.Escape : default, false, false, false);
                } else {
                    key = new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false);
                }

                if (key.Key == ConsoleKey.Enter) {
                    Console.WriteLine();
                    break;
                }

                if (key.Key == ConsoleKey.Escape && allow_cancel) {
                    Console.WriteLine();
                    cancelled = true;
                    return string.Empty;
                }

                if (key.Key == ConsoleKey.Backspace) {
                    if (input.Length > 0) {
                        input.Remove(input.Length - 1, 1);
                        ShellHelper.RemoveCharacters(1);
                    }
                    continue;
                }

                if (char.IsControl(key.KeyChar) || (pin && !char.IsAsciiDigit(key.KeyChar)))
                    continue;

                input.Append(key.KeyChar);
                Console.Write('*');
            }

            password_requested = allow_password && input.Length == 0;
            return input.ToString();
        }

        private static string ReadVisibleLine() {
            return Console.IsInputRedirected
                ? ShellHelper.ReadInputLine(echo: true)
                : Console.ReadLine() ?? string.Empty;
        }
    }
}
