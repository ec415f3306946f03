// Stand-in for the phone: the console program. It starts the app, prints the screen, then reads one command a line
// from standard input (tap, type, pick, row, rowtap, menu, refresh, choose, back, tab, wait, quit) and prints the screen again.
using System;

namespace ObroTia.Phone
{
    public static class Program
    {
        public static int Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var phone = Phone.Start();
            Console.Write(phone.Screen());
            string line;
            while (!phone.Quit && (line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "" || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try { Console.Write(phone.Do(line)); }
                catch (PhoneException e) { Console.WriteLine("?? " + e.Message); }
            }
            return 0;
        }
    }
}
