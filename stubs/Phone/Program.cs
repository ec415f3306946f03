// Stand-in for the phone: the console program. It starts the app, prints the screen, then reads one command a line
// from standard input (tap, type, pick, row, rowtap, menu, refresh, choose, back, tab, wait, quit) and prints the screen again.
using System;

namespace ObroTia.PhoneHost
{
    public static class Program
    {
        public static int Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var phone = Phone.Start();
            Console.Write(phone.Screen());
            string line;
            // The prompt "\n> " ends each screen: the phone waits for the next command there.
            while (!phone.Quit && Prompt() && (line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected) Console.WriteLine(line.Trim());
                if (line.Trim() == "" || line.TrimStart().StartsWith("#")) continue;
                try { Console.Write(phone.Do(line)); }
                catch (PhoneException e) { Console.WriteLine("?? " + e.Message); }
            }
            return 0;
        }

        static bool Prompt()
        {
            Console.Write("\n> ");
            Console.Out.Flush();
            return true;
        }
    }
}
