/*
 * Runs Dagitim either for everything due now (--due) or for one id (--run <id>), prints the
 * results as one compact JSON array, and turns them into an exit code: 0 all ok, 1 any failure or
 * exception, 2 bad arguments.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeriCek.Runner
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Setting the encoding can throw on some hosts; it is ignored so output still
            // proceeds.
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
            try
            {
                JArray sonuc;
                if (args.Length >= 1 && args[0] == "--due")
                {
                    sonuc = Dagitim.RunDue(DateTime.Now);
                }
                else if (args.Length >= 2 && args[0] == "--run")
                {
                    sonuc = new JArray(Dagitim.RunOne(args[1], DateTime.Now));
                }
                else
                {
                    Console.Error.WriteLine("Kullanım: VeriCek.Runner.exe --due | --run <abonelik-id>");
                    return 2;
                }

                Console.WriteLine(sonuc.ToString(Formatting.None));
                // An empty result array yields 0, since All is true for no elements.
                return sonuc.All(x => (bool)x["ok"]) ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
