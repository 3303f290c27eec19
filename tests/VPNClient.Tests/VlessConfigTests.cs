/*
 * Tests for VlessConfig's share-link parsing and writing. The first test reads every field from a
 * full link and checks that the link survives being written back and parsed again. The second
 * covers defaults, security inferred from a public key, and IPv6 hosts. The last one checks that
 * each bad input throws an ArgumentException with its own message and fails IsValidVlessUrl.
 */
using System;
using Xunit;
using VlessConfig = VPNClient.SingBoxManager.VlessConfig;

namespace VPNClient.Tests
{
    public class VlessConfigTests
    {
        [Fact]
        public void ParsesAShareLinkAndWritesItBack()
        {
            // The query keys PBK and SNI are upper case yet still fill PublicKey and Sni, so keys
            // must match regardless of case; %2B decodes to + and %2F to /.
            VlessConfig c = VlessConfig.FromVlessUrl(
                "vless://1f0e6c3a-0000-4000-8000-000000000001@example.org:443?type=grpc&security=reality&PBK=key%2B1&sid=0a1b&SNI=www.example.com&flow=xtls-rprx-vision&serviceName=svc&spx=%2F#My%20Server");

            Assert.Equal("1f0e6c3a-0000-4000-8000-000000000001", c.UUID);
            Assert.Equal("example.org", c.Server);
            Assert.Equal(443, c.Port);
            Assert.Equal("grpc", c.Type);
            Assert.Equal("reality", c.Security);
            Assert.Equal("key+1", c.PublicKey);
            Assert.Equal("0a1b", c.ShortId);
            Assert.Equal("www.example.com", c.Sni);
            Assert.Equal("svc", c.ServiceName);
            Assert.Equal("/", c.SpiderX);
            // The link has no fp, so chrome is the expected fallback for this REALITY profile,
            // while the plain link below keeps Fingerprint null.
            Assert.Equal("chrome", c.Fingerprint);
            Assert.Equal("My Server", c.GetDisplayName());

            VlessConfig again = VlessConfig.FromVlessUrl(c.ToVlessUrl());
            // Comparing the written links rather than the fields requires ToVlessUrl to give the
            // same text after one parse.
            Assert.Equal(c.ToVlessUrl(), again.ToVlessUrl());
        }

        [Fact]
        public void DefaultsAndInferredSecurity()
        {
            VlessConfig plain = VlessConfig.FromVlessUrl("vless://id@10.1.2.3:8443");
            Assert.Equal("tcp", plain.Type);
            Assert.Equal("none", plain.Security);
            Assert.Null(plain.Fingerprint);
            Assert.Equal("10.1.2.3:8443", plain.GetDisplayName());
            // The written query always carries type, encryption and security in this order, even
            // when the input link had no query.
            Assert.Equal("vless://id@10.1.2.3:8443?type=tcp&encryption=none&security=none", plain.ToVlessUrl());

            // A public key alone makes the profile REALITY; the fingerprint the link gives is kept.
            VlessConfig reality = VlessConfig.FromVlessUrl("vless://id@h:1?pbk=k&fp=firefox&bad=a=b");
            // The malformed pair bad=a=b must not stop the other parameters from being read.
            Assert.Equal("reality", reality.Security);
            Assert.Equal("firefox", reality.Fingerprint);

            // The port follows the last colon; brackets stay on an IPv6 host.
            Assert.Equal("[2001:db8::1]", VlessConfig.FromVlessUrl("vless://id@[2001:db8::1]:443").Server);
        }

        [Theory]
        [InlineData(null, "Invalid VLESS URL format")]
        [InlineData("vmess://id@h:1", "Invalid VLESS URL format")]
        [InlineData("vless://h:1", "missing @")]
        [InlineData("vless://id@host", "missing port")]
        [InlineData("vless://id@host:abc", "Error parsing VLESS URL")]
        public void ReportsEachError(string url, string message)
        {
            var ex = Assert.Throws<ArgumentException>(() => VlessConfig.FromVlessUrl(url));
            Assert.Contains(message, ex.Message);
            // Every input that makes FromVlessUrl throw must also make IsValidVlessUrl return
            // false.
            Assert.False(VlessConfig.IsValidVlessUrl(url));
        }
    }
}
