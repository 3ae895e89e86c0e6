/*
 * Stands in for the update server: the command line of the tree generator, `Updates DIR HOST`.
 */
using System;

namespace UpdatesStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Updates DIR HOST   (e.g. Updates /tmp/upd http://127.0.0.1:8765)");
                return 2;
            }
            Tree.Write(args[0], args[1]);
            Console.WriteLine("update tree for " + args[1] + " written to " + args[0]);
            return 0;
        }
    }
}
