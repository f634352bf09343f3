/*
 * Checks Privacy.Scrub on literal strings. Null and empty input pass through; handles, session
 * GUIDs, user folder names and ordinary IPv4 addresses become placeholders. The all-zero,
 * broadcast and loopback addresses stay, as do four-part driver and build versions.
 */
using Xunit;

namespace ScDoctor.Tests;

public class PrivacyTests
{
    [Fact]
    public void Scrub_cuts_identifiers_and_keeps_service_addresses_and_versions()
    {
        Assert.Null(Privacy.Scrub(null!));
        Assert.Equal("", Privacy.Scrub(""));
        Assert.Equal("""nickname="%HANDLE%" session %SESSION%""",
            Privacy.Scrub("""nickname="SpaceJoe" session 3f2504e0-4f89-11d3-9a0c-0305e82c3301"""));
        Assert.Equal(@"(C:\\Users\\%USER%\\AppData) /home/x/Users/%USER%/a",
            Privacy.Scrub(@"(C:\\Users\\ivanpetrov\\AppData) /home/x/Users/ivan/a"));
        Assert.Equal("0.0.0.0 255.255.255.255 127.0.0.1 %IP% %IP% driver 31.0.15.5222 build 4.0.2.9428615",
            Privacy.Scrub("0.0.0.0 255.255.255.255 127.0.0.1 192.168.1.20 85.12.34.56 driver 31.0.15.5222 build 4.0.2.9428615"));
    }
}
