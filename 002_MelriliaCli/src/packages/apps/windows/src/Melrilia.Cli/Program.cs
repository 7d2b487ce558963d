/*
 * Prints the settings handler's reply to the command line with exit code 0, or usage text with
 * exit code 1 when it returns null.
 */
using Melrilia.Core.Services;

namespace Melrilia.Cli;

public static class Program
{
    public static int Main(string[] args)
    {
        // Unlike args, GetCommandLineArgs puts the program path first.
        var result = SettingsService.HandleConfigCommand(Environment.GetCommandLineArgs());
        if (result != null)
        {
            Console.WriteLine(result);
            return 0;
        }

        Console.WriteLine("Usage: melrilia config <list|get|set|delete|reset|path> [key] [value]");
        return 1;
    }
}
