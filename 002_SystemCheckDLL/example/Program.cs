/*
 * Reads an optional product type and disk size from the command line (defaults 0 and -1), asks
 * SystemCheck.Authorize for a verdict, and prints its result code and message.
 */
using System;
using SystemCheckDLL;

namespace SystemCheckExample
{
    class Program
    {
        // Uso: dotnet run -- <productType> <tamHD>
        static void Main(string[] args)
        {
            int productType = args.Length > 0 ? Int32.Parse(args[0]) : 0;
            int tamHD = args.Length > 1 ? Int32.Parse(args[1]) : -1;

            authStruct auth = new SystemCheck().Authorize(productType, tamHD);
            Console.WriteLine("result: " + auth.result);
            Console.WriteLine("message: " + auth.message);
        }
    }
}
