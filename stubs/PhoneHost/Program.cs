// The phone's console: it boots the phone on its folder ($SOCIALCAM_PHONE, else ./phone), prints the shown page and
// takes commands, one a line, from the keyboard or a pipe, until quit or the end of the input. What the app itself
// writes to the console (Android's log) goes to stderr.
using System;
using Android.Runtime;

namespace PhoneHost
{
    static class Program
    {
        static void Main()
        {
            var screen = Console.Out;
            Console.SetOut(Console.Error);
            var host = Host.Boot(Phone.Folder);
            screen.Write(host.Run("show"));
            for (string line; (line = Console.ReadLine()) != null;)
            {
                if (Console.IsInputRedirected)
                    screen.WriteLine("> " + line);
                screen.Write(host.Run(line));
                if (line.Trim() == "quit")
                    break;
            }
        }
    }
}
