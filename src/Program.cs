/*
 * Console entry point that requires at least two arguments, then runs one synchronization with the
 * remote URL, the local folder and an optional final executable, printing progress percentages and
 * status lines to standard output.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SincronizadorDirectorios
{
    // Arranque de consola: SincronizadorDirectorios <urlRemota> <rutaLocal> [exeFinal]
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: SincronizadorDirectorios <urlRemota> <rutaLocal> [exeFinal]");
                return 1;
            }

            var logger = new Logger(Path.Combine(AppContext.BaseDirectory, "sincronizador.log"));
            var engine = new SyncEngine(logger);
            try
            {
                // Only ArgumentException becomes exit code 1; any other exception escapes Main.
                await engine.RunAsync(args[0], args[1], args.Length > 2 ? args[2] : null,
                    porcentaje => Console.WriteLine($"{porcentaje}%"),
                    estado => Console.WriteLine(estado));
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
