/*
 * Prints the message with " [Y/N] " and reads keys through ShellHelper.ReadKey until a y or n in
 * either case arrives. It then prints that key with a newline and returns true for yes and false
 * for no.
 */
namespace LordeRen.Utilities
{
    public static class Confirmation
    {
        // Method for displaying yes/no confirmation prompts synchronously
        public static bool DisplayYesNo(string message)
        {
            Console.Write(message + " [Y/N] ");

            char responseChar;
            while (true)
            {
                responseChar = ShellHelper.ReadKey(true).KeyChar;

                switch (responseChar)
                {
                    case 'Y':
                    case 'y':
                        Console.WriteLine(responseChar);
                        return true;
                    case 'N':
                    case 'n':
                        Console.WriteLine(responseChar);
                        return false;
                    // Any other key is ignored and the loop waits for the next one.
                    default:
                        break;
                }
            }
        }
    }
}
