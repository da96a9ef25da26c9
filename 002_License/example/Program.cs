// Beispiel: aktiviert eine Lizenz beim Lizenzserver. Aufruf: dotnet run --project 002_License/example -- <Serveradresse, z.B. http://127.0.0.1:5080/v2/> <Lizenzschlüssel>
using License;
using License.Library;
using License.Library.Exceptions;
using License.Requests;
using System;

// With no arguments, args[0] throws IndexOutOfRangeException before anything else runs.
APIClient.Base = args[0];
var manager = new Manager("LicenseExample", "SOFTWARE");
try
{
    await manager.ActivateAsync(new ActivateRequest
    {
        License = args.Length > 1 ? args[1] : string.Empty,
        HardwareId = manager.HardwareId,
        CustomerActivationName = Environment.MachineName,
        Version = typeof(Program).Assembly.GetName().Version
    });
    Console.WriteLine("Lizenz aktiviert.");
}
catch (ApiException ex)
{
    Console.WriteLine($"Antwort des Lizenzservers: {ex.Status} {ex.Message}");
}
// This runs even after a rejected activation, because only ApiException is caught above.
Console.WriteLine("Lizenz gültig: " + manager.IsValid());
