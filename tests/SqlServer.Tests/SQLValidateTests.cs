/*
 * Invokes the SQLValidate program's entry point in-process and reads the two files it writes into
 * the directory given as its first argument. SQLProductVersionResult.tmp holds version|accepted
 * and InstanceConfiguration.tmp holds instance|flag. Each test gets its own TdsServer and a base
 * directory with ConfigurationClient.config and Saci.exe.config, registered as DIRECTORIOBASE in a
 * private registry folder.
 */
using System;
using System.IO;
using Microsoft.Win32;
using SQLValidate;
using SqlServer;
using Xunit;

// SQLValidate run as its callers run it (Main's two forms) against the SQL Server stand-in.
public class SQLValidateTests : IDisposable
{
    /// <summary>
    /// The path ends in a slash because the paths below are joined by plain concatenation.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "sqlvalidate-" + Guid.NewGuid().ToString("N")) + "/";
    readonly TdsServer server;

    public SQLValidateTests()
    {
        server = new TdsServer(0, "sa", "secret", "14.0.1000.169", dir + "data");
        Directory.CreateDirectory(dir + "ConfiguradorADD");
        Directory.CreateDirectory(dir + "Servidor de Aplicaciones");
        File.WriteAllText(dir + "ConfiguradorADD/ConfigurationClient.config",
            "<configuration><AddViewerSection><add key=\"AddSQLServer\" value=\"127.0.0.1\"/><add key=\"AddSQLInstance\" value=\"ADD\"/>" +
            "<add key=\"AddSQLUser\" value=\"sa\"/><add key=\"AddSQLUserPswd\" value=\"AAAAAAAAAAAAAAAAAAAAAA==\"/></AddViewerSection></configuration>");
        File.WriteAllText(dir + "Servidor de Aplicaciones/Saci.exe.config",
            "<configuration><appSettings><add key=\"DBServerName\" value=\"127.0.0.1\\ADD\"/></appSettings></configuration>");
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir + "registry");
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\QuataNia, SA CV\LORLEREL I Servidor de Aplicaciones\", "DIRECTORIOBASE", dir);
    }

    public void Dispose() { server.Stop(); }

    string[] Run(params string[] args)
    {
        // Main's string[] is wrapped in an object[] to form the single argument that reflection
        // passes.
        typeof(sqlProvider).Assembly.EntryPoint.Invoke(null, new object[] { args });
        return new[] { File.ReadAllText(dir + "SQLProductVersionResult.tmp"), File.ReadAllText(dir + "InstanceConfiguration.tmp") };
    }

    [Theory]
    [InlineData("13.0.5026.0", "0")]
    [InlineData("14.0.999.1", "0")]
    [InlineData("14.0.1000.169", "1")]
    public void ProductVersionRuleAndInstanceName(string version, string accepted)
    {
        // In these cases the two lower versions are marked 0 and 14.0.1000.169 is marked 1, while
        // the instance ADD is expected from the part of DBServerName after the backslash.
        server.ProductVersion = version;
        Assert.Equal(new[] { version + "|" + accepted, "ADD|1" }, Run(dir, "127.0.0.1," + server.Port, "sa", "secret"));
    }

    [Theory]
    [InlineData("<add key=\"DBServerName\" value=\"127.0.0.1\"/>", "|1")]
    [InlineData("<add key=\"DBServerName\"/>", "|")]
    public void DefaultInstanceOrNoServerNameWritesNoInstance(string entry, string instance)
    {
        File.WriteAllText(dir + "Servidor de Aplicaciones/Saci.exe.config", "<configuration><appSettings>" + entry + "</appSettings></configuration>");
        // A server name with no instance gives an empty name with flag 1, and a missing value
        // leaves both parts empty.
        Assert.Equal(instance, Run(dir, "127.0.0.1," + server.Port, "sa", "secret")[1]);
    }

    [Fact]
    public void NoBaseDirectoryWritesNoInstance()
    {
        // Without DIRECTORIOBASE the instance file holds only the separator, while the version
        // check still succeeds.
        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuataNia, SA CV\LORLEREL I Servidor de Aplicaciones", true).DeleteValue("DIRECTORIOBASE");
        Assert.Equal(new[] { "14.0.1000.169|1", "|" }, Run(dir, "127.0.0.1," + server.Port, "sa", "secret"));
    }

    [Fact]
    public void WrongPasswordWritesNoVersion()
    {
        // A failed login leaves the version empty and marked 0.
        Assert.Equal("|0", Run(dir, "127.0.0.1," + server.Port, "sa", "wrong")[0]);
    }

    [Fact]
    public void OneArgumentFormStopsAtThePasswordDecrypt()
    {
        // When only the directory is given, the connection comes from ConfigurationClient.config;
        // the version stays |0, while the instance is still read as ADD|1.
        Assert.Equal(new[] { "|0", "ADD|1" }, Run(dir));
    }
}
