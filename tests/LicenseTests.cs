/*
 * Checks LicenseCodec's Sign and Validate round trip with a key pair made once for the class, each
 * refusal Validate raises, NormalizeDevice's accepted forms, and Demo.ImportLicense against the
 * shipped key. A key is three dot-separated Base64 parts, and the tests take it apart to edit the
 * middle part or flip a signature bit. A fixed Now keeps every time rule deterministic.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using JalnoLin;
using Xunit;

public class LicenseTests {
    // The tests sign with a key pair of their own; the shipped public key's private half is nowhere.
    static readonly string PrivateXml, PublicXml;
    /// <summary>
    /// PersistKeyInCsp = false keeps the generated pair out of the key store; ToXmlString(true)
    /// exports the private parameters, false only the public ones.
    /// </summary>
    static LicenseTests() { using (var rsa = new RSACryptoServiceProvider(2048)) { rsa.PersistKeyInCsp = false; PrivateXml = rsa.ToXmlString(true); PublicXml = rsa.ToXmlString(false); } }
    /// <summary>
    /// Other differs from Device only in its last group, so a match must compare the whole code.
    /// </summary>
    const string Device = "ASTL-0A1B-2C3D-4E5F-6789", Other = "ASTL-0A1B-2C3D-4E5F-0000";
    static readonly DateTime Now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ASignedKeyGivesTheCompanyAndDatesBack() {
        // The company is signed with surrounding spaces and comes back trimmed, validated one day
        // after issue.
        SignedLicense license = LicenseCodec.Validate(LicenseCodec.Sign(PrivateXml, Device, " Фирма ДОО ", Now.AddDays(365), Now), PublicXml, Device, Now.AddDays(1));
        Assert.Equal("Фирма ДОО", license.Company); Assert.Equal(Now, license.IssuedUtc); Assert.Equal(Now.AddDays(365), license.ExpiresUtc);
        // A null expiry signs a key without an end, and Validate returns a null ExpiresUtc.
        Assert.Null(LicenseCodec.Validate(LicenseCodec.Sign(PrivateXml, Device, "Фирма", null, Now), PublicXml, Device, Now).ExpiresUtc);
    }

    static void Refused(string message, Action validate) { Assert.Equal(message, Assert.Throws<InvalidOperationException>(validate).Message); }

    [Fact]
    public void ValidateRefusesWhatTheSignatureOrTheRulesDoNotAllow() {
        string key = LicenseCodec.Sign(PrivateXml, Device, "Фирма", Now.AddDays(30), Now);
        string[] parts = key.Split('.');
        // The signature is intact here, so only the device check can refuse it.
        Refused("Клучот не одговара на овој компјутер.", () => LicenseCodec.Validate(key, PublicXml, Other, Now));
        // The same key moved to another computer by editing its payload.
        string moved = parts[0] + "." + Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])).Replace(Device, Other))) + "." + parts[2];
        // After the edit the device check would pass, so this refusal shows the middle part is
        // covered by the signature.
        Refused("Регистрацискиот потпис не е исправен.", () => LicenseCodec.Validate(moved, PublicXml, Other, Now));
        // One flipped bit in byte 10 is enough to break the signature.
        byte[] signature = Convert.FromBase64String(parts[2]); signature[10] ^= 1;
        Refused("Регистрацискиот потпис не е исправен.", () => LicenseCodec.Validate(parts[0] + "." + parts[1] + "." + Convert.ToBase64String(signature), PublicXml, Device, Now));
        // At exactly the expiry instant, 30 days after issue, the key is already refused.
        Refused("Регистрацискиот клуч е истечен.", () => LicenseCodec.Validate(key, PublicXml, Device, Now.AddDays(30)));
        // A clock six minutes before issue is refused but four minutes before is accepted, so the
        // allowed drift lies between the two.
        Refused("Проверете го датумот на компјутерот.", () => LicenseCodec.Validate(key, PublicXml, Device, Now.AddMinutes(-6)));
        Assert.NotNull(LicenseCodec.Validate(key, PublicXml, Device, Now.AddMinutes(-4)));
    }

    [Fact]
    public void NormalizeDeviceAcceptsLowerCaseAndSpacesOnly() {
        // Surrounding spaces are trimmed and lower-case hex is raised to upper case.
        Assert.Equal(Device, LicenseCodec.NormalizeDevice("  astl-0a1b-2c3d-4e5f-6789 "));
        // Too few groups, a non-hex digit, spaces for dashes, empty and null all throw.
        foreach (string other in new[] { "ASTL-0A1B-2C3D-4E5F", "ASTL-0A1B-2C3D-4E5F-678G", "ASTL 0A1B 2C3D 4E5F 6789", "", null })
            Assert.Throws<InvalidOperationException>(() => LicenseCodec.NormalizeDevice(other));
    }

    [Fact]
    public void ImportLicenseRefusesAKeyThatTheShippedKeyDidNotSign() {
        // Signed with the test key, which the shipped public key cannot verify.
        string key = LicenseCodec.Sign(PrivateXml, Demo.DeviceCode, "Фирма", null, DateTime.UtcNow);
        Refused("Регистрацискиот потпис не е исправен.", () => Demo.ImportLicense(key));
        // A refused import leaves no license file behind.
        Assert.False(File.Exists(LicenseCore.FilePath));
    }
}
