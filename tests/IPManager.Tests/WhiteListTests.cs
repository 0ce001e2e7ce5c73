/*
 * Checks that IPManagement's static whiteList and boolSecurity are built from
 * ConfigurationClient.config, found in the ConfiguradorADD folder of the base directory that the
 * registry names.
 */
using System;
using System.IO;
using IPManager;
using Microsoft.Win32;
using Xunit;

public class WhiteListTests
{
    [Fact]
    public void WhiteListAndSecurityFlagComeFromTheConfigurationFile()
    {
        string baseDir = Path.Combine(Path.GetTempPath(), "ipmanager-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(baseDir, "ConfiguradorADD"));
        File.WriteAllText(Path.Combine(baseDir, "ConfiguradorADD", "ConfigurationClient.config"),
            "<configuration>" +
            "<SaciClientSection><add key=\"Saci\" value=\"192.168.5.20\"/></SaciClientSection>" +
            "<ConfigIpsSection>" +
            "<add key=\"rangeIp\" value=\"10.0.0.5, 10.0.1.254-10.0.2.1,10.0.0.9-10.0.0.7,,10.0.0.x,10.0.0.1-10.0.0.2-10.0.0.3\"/>" +
            "<add key=\"valSecurity\" value=\"true\"/>" +
            "</ConfigIpsSection></configuration>");
        // Both registry settings are made before IPManagement is first read below.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(baseDir, "registry"));
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\QuataNia, SA CV\LORLEREL I Servidor de Aplicaciones\", "DIRECTORIOBASE", baseDir);

        Assert.Equal(new[]
        {
            "localhost", "127.0.0.1", "192.168.5.20",
            "10.0.0.5",
            "10.0.1.254", "10.0.1.255", "10.0.2.0", "10.0.2.1",
            "10.0.0.9", "10.0.0.7",
        }, IPManagement.whiteList);
        Assert.True(IPManagement.boolSecurity);
    }
}
