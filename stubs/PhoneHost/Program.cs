// The phone's console: it boots the phone on its folder ($SOCIALCAM_PHONE, else ./phone), prints the shown page and
// takes commands, one a line, from the keyboard or a pipe, until quit or the end of the input.
using System;
using Android.Runtime;

namespace PhoneHost
{
    static class Program
    {
        static void Main()
        {
            var host = Host.Boot(Phone.Folder);
            Console.Write(host.Run("show"));
            for (string line; (line = Console.ReadLine()) != null;)
            {
                if (Console.IsInputRedirected)
                    Console.WriteLine("> " + line);
                Console.Write(host.Run(line));
                if (line.Trim() == "quit")
                    break;
            }
        }
    }
}
