/*
 * Checks that DesktopUpdater shows its menu item only for a release that is validly signed and
 * newer than the running one. The test signs each envelope itself with the private half of the
 * release key, read from an embedded resource, and a payload changed after signing must be refused
 * with an exception.
 */
using System.Text;
using GameControl;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

public sealed class DesktopUpdaterTests
{
    // A release as the update server signs it, with the private half of the release key; a
    // tampered one has its payload changed after signing.
    static string Release(string version, bool tampered = false)
    {
        var payload = Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","url":"https://updates.example/downloads/desktop-setup-preview.exe","sha256":"{{new string('0', 64)}}","size":1}""");
        using var pem = new StreamReader(typeof(DesktopUpdaterTests).Assembly.GetManifestResourceStream("ReleaseSigner")!);
        var signer = SignerUtilities.GetSigner("SHA256withRSA");
        signer.Init(true, (RsaPrivateCrtKeyParameters)new PemReader(pem).ReadObject());
        signer.BlockUpdate(payload, 0, payload.Length);
        var signature = signer.GenerateSignature();
        // The second-to-last payload byte is the digit of the size field, so the JSON stays well
        // formed while the signature no longer matches.
        if (tampered) payload[payload.Length - 2] = (byte)'9';
        return $$"""{"payload":"{{Convert.ToBase64String(payload)}}","signature":"{{Convert.ToBase64String(signature)}}","algorithm":"RS256"}""";
    }

    [Fact]
    public void OffersOnlyANewerSignedRelease()
    {
        using var menu = new ContextMenuStrip();
        menu.Items.Add("Show game times");
        menu.Items.Add("Hide icon (rules stay active)");
        using var tray = new NotifyIcon();
        using var updater = new DesktopUpdater(menu, tray);
        // The updater inserts its item at index 1, between the two items added above.
        var item = menu.Items[1];
        updater.Offer(Release("0.1.0"));
        Assert.False(item.Available);
        // A refused signature throws out of Offer and leaves the item hidden.
        Assert.Throws<InvalidDataException>(() => updater.Offer(Release("99.0.0", tampered: true)));
        Assert.False(item.Available);
        updater.Offer(Release("99.0.0"));
        Assert.True(item.Available);
        Assert.Equal("Install update 99.0.0", item.Text);
    }
}
