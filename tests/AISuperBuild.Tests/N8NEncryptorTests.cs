/*
 * Checks that N8NEncryptor.Encrypt gives text that differs from its input and decrypts back with
 * the same key, non-ASCII text included. It also checks that Decrypt returns an empty string for
 * each malformed input instead of throwing.
 */
using AITool;
using Xunit;

namespace AISuperBuild.Tests;

public class N8NEncryptorTests
{
    [Fact]
    public void TextEncryptedWithAKeyDecryptsBackWithThatKey()
    {
        string cipher = N8NEncryptor.Encrypt("hello 世界", "my-key");

        Assert.NotEqual("hello 世界", cipher);
        Assert.Equal("hello 世界", N8NEncryptor.Decrypt(cipher, "my-key"));
    }

    [Theory]
    [InlineData("not base64!")]
    [InlineData("AAAA")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")]
    public void MalformedInputGivesEmptyString(string input)
    {
        Assert.Equal("", N8NEncryptor.Decrypt(input, "my-key"));
    }
}
