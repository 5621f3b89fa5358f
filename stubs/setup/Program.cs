// Stand-in for the update's installer, setup.exe: prints the arguments it was given and exits 0.
using System;

namespace Setup
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("setup.exe " + string.Join(" ", args));
        }
    }
}
