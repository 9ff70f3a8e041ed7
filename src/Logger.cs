/*
 * Appends each message as one line of local time, level tag and text to a fixed file; Info, Error
 * and Debug differ only in the tag.
 */
using System;
using System.IO;

namespace SincronizadorDirectorios
{
    // Registro simple en archivo: una línea por mensaje con fecha, nivel y texto.
    public class Logger
    {
        private readonly string _rutaLog;

        public Logger(string rutaLog)
        {
            _rutaLog = rutaLog ?? throw new ArgumentNullException(nameof(rutaLog));
        }

        public void Info(string mensaje) => Escribir("INFO", mensaje);

        public void Error(string mensaje) => Escribir("ERROR", mensaje);

        public void Debug(string mensaje) => Escribir("DEBUG", mensaje);

        private void Escribir(string nivel, string mensaje)
        {
            // Each call opens, appends to and closes the file, creating it if missing.
            File.AppendAllText(_rutaLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{nivel}] {mensaje}{Environment.NewLine}");
        }
    }
}
