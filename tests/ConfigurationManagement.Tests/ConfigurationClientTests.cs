/*
 * Tests Config, reached through IConfigurationManagement, which keeps ConfigurationClient.config.
 * The tests cover creating the file from the template, an .ini and the server's files; reading and
 * writing entries; upgrading an older file; and importing database settings only once. The static
 * constructor points Mono's registry at a private folder. Each instance then registers a fresh
 * base directory as DIRECTORIOBASE for two products, and ServerFiles writes Saci.exe.config and
 * CAC.ini into it when a test needs them. Single entries come back as XML strings, which Entry
 * turns into a Section whose KeyObject items carry key, value, type, enabled and show_on.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ConfigurationManagement;
using ConfigurationManagement.TalmeNix;
using Microsoft.Win32;
using Xunit;

// Config writes ConfigurationClient.config (and .log) beside ConfigurationManagement.dll: the tests
// of this class run one after another and each starts without those files.
public class ConfigurationClientTests
{
    /// <summary>
    /// The configuration name passed as the first argument to every Config call.
    /// </summary>
    const string C = "ConfigurationClient";
    /// <summary>
    /// The folder that Config writes to, as GetPathConfiguration reports it; the template
    /// ConfigurationTemplate.xml is also read from here.
    /// </summary>
    static readonly string Dir = ConfigurationManagement.Common.ConfigurationResolvePath.GetPathConfiguration();
    static readonly string ConfigFile = Path.Combine(Dir, C + ".config");
    static readonly string LogFile = Path.Combine(Dir, C + ".log");
    readonly string baseDir = Path.Combine(Path.GetTempPath(), "config-" + Guid.NewGuid().ToString("N"));

    static ConfigurationClientTests()
    {
        // This is set once, before any registry call, so Registry.SetValue writes into a temporary
        // folder and not into the machine's registry.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "config-registry-" + Guid.NewGuid().ToString("N")));
    }

    public ConfigurationClientTests()
    {
        // File.Delete does not throw for a missing file, so this works whether or not an earlier
        // test left these files.
        foreach (string file in new[] { ConfigFile, LogFile, Path.Combine(Dir, C + ".ini") })
            File.Delete(file);
        // Only the folder is created; there is no Saci.exe.config or CAC.ini until ServerFiles
        // runs, and the last test depends on that for its first checks.
        Directory.CreateDirectory(Path.Combine(baseDir, "Servidor de Aplicaciones"));
        foreach (string product in new[] { "Servidor de Aplicaciones", "COMERCIAL" })
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Example Vendor\LORLEREL I " + product, "DIRECTORIOBASE", baseDir);
    }

    /// <summary>
    /// cacPassword is the whole password line: password=secret is a plain password, while
    /// password$=cipher is one marked as encrypted.
    /// </summary>
    void ServerFiles(string cacPassword)
    {
        File.WriteAllText(Path.Combine(baseDir, "Servidor de Aplicaciones", "Saci.exe"), "");
        File.WriteAllText(Path.Combine(baseDir, "Servidor de Aplicaciones", "Saci.exe.config"),
            "<configuration><appSettings>" +
            "<add key=\"DBServerName\" value=\"(localhost)\\COMPAC\"/><add key=\"DBUserName\" value=\"sa\"/>" +
            "<add key=\"DBPassword\" value=\"a&amp;amp;b\"/><add key=\"DBPassword_crypto\" value=\"true\"/>" +
            "</appSettings></configuration>");
        File.WriteAllText(Path.Combine(baseDir, "CAC.ini"),
            "[SERVIDORBD]\nprovider=SQLOLEDB\nservidor=localhost\ninstancia=COMPAC\nusuario=sa\n" + cacPassword + "\n");
    }

    /// <summary>
    /// GetValue returns one key wrapped as a section in XML form, which is parsed here so its
    /// attributes can be checked.
    /// </summary>
    static Section Entry(IConfigurationManagement config, string section, string key)
    {
        return ConfigurationManagement.ConfigurationManagement.ConvertXMLStringToSection(config.GetValue(C, section, key));
    }

    [Fact]
    public void FirstStartCreatesTheFileFromTemplateIniAndServerSettingsAndLogsEachStep()
    {
        File.WriteAllText(Path.Combine(Dir, C + ".ini"), "[SaciClient]\nSaci=localhost\nSaciPort=8080\nSaciSSLPort=\n[ManagementConfiguration]\nInstallationType=Servidor\n");
        ServerFiles("password=secret");

        IConfigurationManagement config = new Config();

        Assert.Equal("127.0.0.1", config.GetValueToString(C, "SaciClient", "Saci"));
        Assert.Equal("http://127.0.0.1:8080/saci/", config.GetValueToString(C, "SaciClient", "SaciEndPoint"));
        Assert.Equal("https://127.0.0.1:9443/saci/", config.GetValueToString(C, "SaciClient", "SaciEndPointSSL"));
        Assert.Equal("Servidor", config.GetValueToString(C, "ManagementConfiguration", "InstallationType"));
        // The InstallationType taken from the .ini is stored with enabled set to false.
        Assert.False(Entry(config, "ManagementConfiguration", "InstallationType").KeyObject[0].enabled);
        Assert.Equal(typeof(Config).Assembly.GetName().Version.ToString(), config.GetValueToString(C, "ManagementConfiguration", "version"));
        // These values are imported from Saci.exe.config, and ReadConfiguration reads false once
        // the import has happened.
        Assert.Equal(new[] { "127.0.0.1", "COMPAC", "sa", "a&b", "false" },
            new[] { "AddSQLServer", "AddSQLInstance", "AddSQLUser", "AddSQLUserPswd", "ReadConfiguration" }.Select(k => config.GetValueToString(C, "AddViewer", k)));
        Assert.Equal(new[] { "SQLOLEDB", "127.0.0.1", "COMPAC", "sa", "secret", "false", "false" },
            new[] { "provider", "servidor", "instancia", "usuario", "password", "encriptado", "ReadConfiguration" }.Select(k => config.GetValueToString(C, "ServidorBDDComercial", k)));
        // After the import, the password is blanked in CAC.ini, leaving only password= on its
        // line.
        Assert.Contains("password=\n", File.ReadAllText(Path.Combine(baseDir, "CAC.ini")));

        // the shape parts 003 and 005 read
        XDocument file = XDocument.Load(ConfigFile);
        Assert.Equal("127.0.0.1", file.Descendants("SaciClientSection").Elements("add").Single(e => (string)e.Attribute("key") == "Saci").Attribute("value").Value);
        Assert.Equal("false", file.Descendants("ConfigIpsSection").Elements("add").Single(e => (string)e.Attribute("key") == "valSecurity").Attribute("value").Value);
        Assert.Equal("COMPAC", file.Descendants("AddViewerSection").Elements("add").Single(e => (string)e.Attribute("key") == "AddSQLInstance").Attribute("value").Value);

        string log = File.ReadAllText(LogFile);
        Assert.Contains("Se creó el archivo de configuración: ConfigurationClient.config", log);
        Assert.Contains("Se creó la sección ConfigIps", log);
        Assert.Contains("Util : decryptSaciPDBValue - Error al realizar el desencriptado del campo: DBPassword", log);
        Assert.Contains("Se establece la versión del archivo de configuración", log);
    }

    [Fact]
    public void SettingsAreReadAndWrittenAndMissingOnesComeBackEmpty()
    {
        IConfigurationManagement config = new Config();
        Section saci = Entry(config, "SaciClient", "Saci");
        Assert.Equal(new[] { "Saci", "127.0.0.1", "text" }, new[] { saci.KeyObject[0].key, saci.KeyObject[0].value, saci.KeyObject[0].type });
        Assert.Equal(2, ConfigurationManagement.ConfigurationManagement.ConvertXMLStringToSection(config.GetValues(C, "ConfigIps")).KeyObject.Length);
        Assert.Contains("ConfigIps", config.GetValidSections().Split(','));
        Assert.Contains("combo", config.GetValidTypes().Split(','));

        // SetValue changes a key that exists, but for missing, which the template lacks, nothing
        // is added, as the checks below show.
        config.SetValue(C, "ConfigIps", "rangeIp", "10.0.0.1");
        config.SetValue(C, "ConfigIps", "missing", "x");
        saci.KeyObject[0].value = "10.1.1.1";
        // Unlike SetValue, SetValues adds a key the section lacks, here Extra.
        saci.KeyObject = saci.KeyObject.Concat(new[] { new SectionKeyObject { key = "Extra", value = "e", enabled = true } }).ToArray();
        config.SetValues(C, "SaciClient", ConfigurationManagement.ConfigurationManagement.ConvertSectionToXMLString(saci));
        // Write saves to disk, and the valSecurity change made after it is dropped by Reload, so
        // other still reads false.
        config.Write(C);
        config.SetValue(C, "ConfigIps", "valSecurity", "true");
        config.Reload(C);

        // A second Config sees only what Write saved.
        IConfigurationManagement other = new Config();
        Assert.Equal("10.0.0.1", other.GetValueToString(C, "ConfigIps", "rangeIp"));
        Assert.Equal("false", other.GetValueToString(C, "ConfigIps", "valSecurity"));
        Assert.Equal("10.1.1.1", other.GetValueToString(C, "SaciClient", "Saci"));
        Assert.Equal("e", other.GetValueToString(C, "SaciClient", "Extra"));
        // A missing key reads as an empty string and gives a section with a null KeyObject, and so
        // does a missing section.
        Assert.Equal("", other.GetValueToString(C, "ConfigIps", "missing"));
        Assert.Null(Entry(other, "ConfigIps", "missing").KeyObject);
        Assert.Null(ConfigurationManagement.ConfigurationManagement.ConvertXMLStringToSection(other.GetValues(C, "NoSuchSection")).KeyObject);
    }

    [Fact]
    public void OlderVersionAddsWhatTheTemplateHasKeepsValuesAndReplacesEntriesMarkedUpdate()
    {
        IConfigurationManagement config = new Config();
        config.SetValue(C, "ManagementConfiguration", "version", "0.9.0.0");
        config.SetValue(C, "AddViewer", "AppUser", "someone");
        config.SetValue(C, "ConfigIps", "rangeIp", "10.0.0.1");
        config.Write(C);
        XDocument file = XDocument.Load(ConfigFile);
        // One entry, one whole section and that section's declaration under configSections are
        // removed, to check that the upgrade restores them.
        file.Descendants("add").Single(e => (string)e.Attribute("key") == "SsciPort").Remove();
        file.Root.Element("ServidorBDDComercial").Remove();
        file.Root.Element("configSections").Elements().Single(e => (string)e.Attribute("name") == "ServidorBDDComercial").Remove();
        file.Save(ConfigFile);

        // The expected upgrade sets the version to the assembly's and replaces AppUser with the
        // template value appuser. It keeps rangeIp, adds SsciPort back with type integer, and
        // rebuilds ServidorBDDComercial with encriptado false.
        config = new Config();

        Assert.Equal(typeof(Config).Assembly.GetName().Version.ToString(), config.GetValueToString(C, "ManagementConfiguration", "version"));
        Assert.Equal("appuser", config.GetValueToString(C, "AddViewer", "AppUser"));
        Assert.Equal("10.0.0.1", config.GetValueToString(C, "ConfigIps", "rangeIp"));
        Assert.Equal("integer", Entry(config, "SaciClient", "SsciPort").KeyObject[0].type);
        Assert.Equal("false", config.GetValueToString(C, "ServidorBDDComercial", "encriptado"));
        Assert.Contains("Se agrega la entrada SsciPort para la sección SaciClient", File.ReadAllText(LogFile));
    }

    [Fact]
    public void UpdateKeepsTheTemplatesShowOnForAddedAndReplacedEntries()
    {
        // Every Config reads this shared template, so the edited copy is put back in finally even
        // when an assertion fails.
        string template = Path.Combine(Dir, "ConfigurationTemplate.xml"), text = File.ReadAllText(template);
        try
        {
            // Inserts a show_on attribute before the name attribute of SsciPort and AppUser in the
            // template.
            File.WriteAllText(template, text.Replace("name=\"SsciPort\"", "show_on=\"Servidor\" name=\"SsciPort\"").Replace("name=\"AppUser\"", "show_on=\"Local\" name=\"AppUser\""));
            IConfigurationManagement config = new Config();
            config.SetValue(C, "ManagementConfiguration", "version", "0.9.0.0");
            config.Write(C);
            XDocument file = XDocument.Load(ConfigFile);
            file.Descendants("add").Single(e => (string)e.Attribute("key") == "SsciPort").Remove();
            file.Save(ConfigFile);

            config = new Config();

            // show_on is expected to follow the template both for SsciPort, which is added back,
            // and for AppUser, which is replaced.
            Assert.Equal("Servidor", Entry(config, "SaciClient", "SsciPort").KeyObject[0].show_on);
            Assert.Equal("Local", Entry(config, "AddViewer", "AppUser").KeyObject[0].show_on);
        }
        finally
        {
            File.WriteAllText(template, text);
        }
    }

    [Fact]
    public void ServerSettingsAreImportedOnceWhenTheyAppearAndAnEncryptedIniPasswordIsMarked()
    {
        IConfigurationManagement config = new Config();
        // With no server files yet, both ReadConfiguration flags stay true and AddSQLServer stays
        // empty, so the import is still pending.
        Assert.Equal("true", config.GetValueToString(C, "AddViewer", "ReadConfiguration"));
        Assert.Equal("true", config.GetValueToString(C, "ServidorBDDComercial", "ReadConfiguration"));
        Assert.Equal("", config.GetValueToString(C, "AddViewer", "AddSQLServer"));

        // The files appear between two starts, and the next Config imports them.
        ServerFiles("password$=cipher");
        config = new Config();

        Assert.Equal("127.0.0.1", config.GetValueToString(C, "AddViewer", "AddSQLServer"));
        Assert.Equal("false", config.GetValueToString(C, "AddViewer", "ReadConfiguration"));
        // The password$= form is kept as cipher with encriptado true, and its line in CAC.ini is
        // blanked to password$=.
        Assert.Equal("cipher", config.GetValueToString(C, "ServidorBDDComercial", "password"));
        Assert.Equal("true", config.GetValueToString(C, "ServidorBDDComercial", "encriptado"));
        Assert.Contains("password$=\n", File.ReadAllText(Path.Combine(baseDir, "CAC.ini")));

        // ReadConfiguration is false after the import, so a changed CAC.ini is not read again and
        // servidor stays 127.0.0.1.
        File.WriteAllText(Path.Combine(baseDir, "CAC.ini"), "[SERVIDORBD]\nservidor=other\n");
        config = new Config();
        Assert.Equal("127.0.0.1", config.GetValueToString(C, "ServidorBDDComercial", "servidor"));
    }
}
