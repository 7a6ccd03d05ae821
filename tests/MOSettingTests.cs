/*
 * Tests MOSetting against a reset MO store and a temporary folder of firmware identity files that
 * DMI_ID_DIR points to. The constructor resets the store and writes the vendor and product name
 * before each test, and Dispose clears the variable and deletes the folder. The cases cover
 * loading a WAP provisioning document into DMAcc nodes, reading SetupInformation fields, and
 * choosing the manufacturer and model from ModelDefinition.json or from the firmware files.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using MomClientS;
using Xunit;

public class MOSettingTests : IDisposable
{
    /// <summary>
    /// A GUID-named folder, so each test class instance gets its own firmware files.
    /// </summary>
    readonly string firmware = Path.Combine(Path.GetTempPath(), "MOSettingTests-" + Guid.NewGuid().ToString("N"));

    public MOSettingTests()
    {
        Repo.ResetMomClient();
        Directory.CreateDirectory(firmware);
        // Both values end in a newline, and the last test expects the vendor back without it.
        File.WriteAllText(Path.Combine(firmware, "sys_vendor"), "Contoso Ltd.\n");
        File.WriteAllText(Path.Combine(firmware, "product_name"), "Model X1\n");
        Environment.SetEnvironmentVariable("DMI_ID_DIR", firmware);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DMI_ID_DIR", null);
        Directory.Delete(firmware, true);
    }

    static string Text(string node)
    {
        return Encoding.UTF8.GetString(Repo.MoValue(node));
    }

    [Fact]
    public void WapProvisioningdocGoesIntoTheMo()
    {
        string doc = "<wap-provisioningdoc><characteristic type=\"APPLICATION\">"
            + "<parm name=\"PROVIDER-ID\" value=\"provider\"/><parm name=\"ADDR\" value=\"https://dm.example/\"/>"
            + "<characteristic type=\"APPAUTH\"><parm name=\"AAUTHLEVEL\" value=\"CLCRED\"/><parm name=\"AAUTHNAME\" value=\"client\"/><parm name=\"AAUTHSECRET\" value=\"clientSecret\"/></characteristic>"
            + "<characteristic type=\"APPAUTH\"><parm name=\"AAUTHLEVEL\" value=\"SRVCRED\"/><parm name=\"AAUTHSECRET\" value=\"serverSecret\"/><parm name=\"AAUTHDATA\" value=\"AAEC/w==\"/></characteristic>"
            + "</characteristic></wap-provisioningdoc>";
        // The document as sent, then the same document indented.
        foreach (string sent in new[] { doc, XElement.Parse(doc).ToString() })
        {
            // Each pass starts from a fresh store, so the second pass cannot succeed on values
            // left by the first.
            Repo.ResetMomClient();
            var mo = new MOSetting();
            Assert.True(mo.LoadWapProvisioningdoc(sent));

            Assert.Equal("provider", Text("DMAcc/ServerID"));
            // The server credential's name is PROVIDER-ID, because the SRVCRED block gives no
            // AAUTHNAME.
            Assert.Equal("provider", Text("DMAcc/AppAuth/ServCred0/AAuthName"));
            Assert.Equal("https://dm.example/", Text("DMAcc/AppAddr/1/Addr"));
            Assert.Equal("client", Text("DMAcc/AppAuth/ClCred0/AAuthName"));
            Assert.Equal("clientSecret", Text("DMAcc/AppAuth/ClCred0/AAuthSecret"));
            Assert.Equal("serverSecret", Text("DMAcc/AppAuth/ServCred0/AAuthSecret"));
            // AAUTHDATA is stored as raw bytes rather than as the text of its value.
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, Repo.MoValue("DMAcc/AppAuth/ServCred0/AAuthData"));
        }

        // A document with only an empty DMACC characteristic is refused.
        Assert.False(new MOSetting().LoadWapProvisioningdoc("<wap-provisioningdoc><characteristic type=\"DMACC\"/></wap-provisioningdoc>"));
    }

    [Fact]
    public void SetupInformationGivesItsFiveValues()
    {
        var values = new MOSetting().ParseSetupInformation("<SetupInformation><Contract>standard</Contract><W7URL>https://dm.example/</W7URL>"
            + "<PADDR>http://127.0.0.1/wap</PADDR><Man>Contoso</Man><Mod>X1</Mod></SetupInformation>");
        Assert.Equal(new[] { "standard", "https://dm.example/", "http://127.0.0.1/wap", "Contoso", "X1" },
            new[] { values["Contract"], values["W7URL"], values["PADDR"], values["Man"], values["Mod"] });
    }

    [Fact]
    public void ManufacturerAndModelFromTheDefinitionOrTheFirmware()
    {
        // The firmware's product_name Model X1 matches this entry, and its manufacturer alias
        // CONTOSO is aliased once more through m_manufacturerAlias.
        File.WriteAllText(Repo.MomClient + "/MoRoot.stg/ModelDefinition.json",
            "{\"m_manmod\":[{\"Manufacturer\":\"Contoso\",\"Model\":\"Model X1\",\"ManufacturerAlias\":\"CONTOSO\",\"ModelAlias\":\"X1\"}],"
            + "\"m_manufacturerAlias\":[{\"Manufacturer\":\"CONTOSO\",\"ManufacturerAlias\":\"Contoso Japan\"}]}");
        var mo = new MOSetting();
        Assert.Equal("Contoso Japan", mo.getManufacturer());
        Assert.Equal("X1", mo.getModelName());

        // The same instance now answers differently, so the firmware is not only read at
        // construction; a model missing from an existing definition gets the generic manufacturer
        // and model.
        File.WriteAllText(Path.Combine(firmware, "product_name"), "Model Y2");
        Assert.Equal("Microsoft", mo.getManufacturer());
        Assert.Equal("Windows Generic Agent", mo.getModelName());

        // With no definition file the firmware text is used as read, with the vendor's trailing
        // newline trimmed.
        File.Delete(Repo.MomClient + "/MoRoot.stg/ModelDefinition.json");
        mo = new MOSetting();
        Assert.Equal("Contoso Ltd.", mo.getManufacturer());
        Assert.Equal("Model Y2", mo.getModelName());
    }
}
