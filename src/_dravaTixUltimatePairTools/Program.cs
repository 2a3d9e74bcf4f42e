/*
 * Runs an interactive command loop over SHHIDChannel and the saved settings. Main calls
 * SHHIDChannel.init once, then reads lines until end of input, splits each on spaces and hands the
 * words to Run. Run picks a case by the first word, parses the rest and returns the text to print.
 * Bad digits, out-of-range numbers or too few words print a cannot-read line and the loop goes on,
 * but any other exception ends the program.
 */
using System;

using _dravaTixUltimatePairTools.Properties;

namespace _dravaTixUltimatePairTools
{
    /// <summary>
    /// Reads typed commands from standard input, one a line, and prints one line for each.
    /// Numbers are decimal, data and serials are hex digits.
    /// </summary>
    class Program
    {
        static void Main()
        {
            SHHIDChannel.init();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Console.WriteLine(Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("cannot read: " + line);
                }
            }
        }

        /// <summary>
        /// Runs one command and returns the line to print.
        /// </summary>
        static string Run(string[] a)
        {
            // An empty or all-space line gives no words, so it reaches the default case and prints
            // the prefix alone.
            switch (a.Length > 0 ? a[0] : "")
            {
                case "cmd":
                    // The fourth word both sizes the reply buffer and is passed as the third
                    // argument, so the printed hex always has that many bytes.
                    byte[] reply = new byte[ushort.Parse(a[3])];
                    return SHHIDChannel.Generate_CustomDataCmd(ushort.Parse(a[1]), ushort.Parse(a[2]), ushort.Parse(a[3]), uint.Parse(a[4]), uint.Parse(a[5]), byte.Parse(a[6]), reply)
                        ? Convert.ToHexString(reply) : "failed";
                case "cmd1":
                    // The hex is decoded first so its length can be the third argument. More than
                    // 65535 bytes overflows the checked cast and becomes a cannot-read line.
                    byte[] data = Convert.FromHexString(a[6]);
                    return SHHIDChannel.Generate_CustomDataCmd1(ushort.Parse(a[1]), ushort.Parse(a[2]), checked((ushort)data.Length), ushort.Parse(a[3]), uint.Parse(a[4]), uint.Parse(a[5]), data, null, int.Parse(a[7]))
                        ? "ok" : "failed";
                case "crc":
                    byte[] bytes = Convert.FromHexString(a[1]);
                    return SHHIDChannel.crc16(bytes, bytes.Length).ToString();
                case "devid":
                    uint[] words = new uint[3];
                    SHHIDChannel.getdevid(words, Convert.FromHexString(a[1]));
                    return string.Join(" ", words);
                case "haskey":
                    uint[] serial = { uint.Parse(a[2]), uint.Parse(a[3]), uint.Parse(a[4]) };
                    return SHHIDChannel.haskey(Convert.FromHexString(a[1]), serial).ToString();
                case "id":
                    return SHHIDChannel.get_cy_device_id().ToString();
                case "lang":
                    if (a.Length > 1)
                    {
                        Settings.Default.Language = uint.Parse(a[1]);
                        Settings.Default.Save();
                    }
                    return Settings.Default.Language.ToString();
                default:
                    return "unknown command: " + string.Join(" ", a);
            }
        }
    }
}
