using System;
using IPManager;

// Prints the white list and the security flag that IPManagement read from the
// ConfigurationClient.config found through the registry (DIRECTORIOBASE).
class Program
{
    static void Main()
    {
        foreach (string ip in IPManagement.whiteList)
            Console.WriteLine(ip);
        Console.WriteLine("valSecurity: " + IPManagement.boolSecurity);
    }
}
