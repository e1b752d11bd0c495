/*
 * Command-line entry point that runs ImageFilters.Enhance from the source path to the destination
 * path, exiting 1 when either path is missing.
 */
using System;
using Garsario;

namespace Enhance
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Enhance SOURCE DEST");
                return 1;
            }
            new ImageFilters().Enhance(args[0], args[1]);
            return 0;
        }
    }
}
