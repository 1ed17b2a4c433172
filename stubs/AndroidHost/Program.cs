// Stand-in for the phone: reads one command a line from standard input and prints the screen
// (see ../../README.md for the commands).
using System;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main()
        {
            var session = new Session();
            Console.Write(session.Screen());
            string line;
            while (!session.Ended && (line = Console.ReadLine()) != null)
            {
                Console.Write(session.Run(line));
            }
            return 0;
        }
    }
}
