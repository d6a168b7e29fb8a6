/*
 * Tests the card wrapper and the signer against a software token. Open performs the load, connect
 * and login sequence that the other card calls depend on. The theory checks that a wrong PIN and a
 * missing module surface as SmartCardException carrying the step's text. The signing test checks
 * that a signed envelope verifies with the card's certificate and stops verifying once the Body
 * changes.
 */
using EsyaSOAPSignature;
using EsyaSOAPSignature.SignerImp;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

/// <summary>
/// The card is the SoftHSM2 token made by stubs/start; SOFTHSM2_CONF must point at it.
/// </summary>
public class SmartCardTests
{
    public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
    public const string Pin = "1234";

    internal static Pkcs11SmartCard Open(string module, string pin)
    {
        Pkcs11SmartCard card = Pkcs11SmartCard.GetInstance();
        card.InitModule(module);
        card.Connect();
        card.Login(pin);
        return card;
    }

    [Theory]
    [InlineData(Module, "0000", "CKR_PIN_INCORRECT")]
    [InlineData("/usr/lib/yok/libyok.so", Pin, "modülü yüklenemedi")]
    public void CardFailuresAreSmartCardExceptions(string module, string pin, string expected)
    {
        SmartCardException e = Assert.Throws<SmartCardException>(() => Open(module, pin));
        Assert.Contains(expected, e.Message);
        // UnLoadModule clears whatever the failed Open left loaded, such as the session after a
        // rejected login.
        Pkcs11SmartCard.GetInstance().UnLoadModule();
    }

    [Fact]
    public void SignedBodyVerifiesWithCardCertificateUntilChanged()
    {
        Pkcs11SmartCard card = Open(Module, Pin);
        XmlDocument doc = new XmlDocument();
        doc.LoadXml("<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Header/><s:Body>"
            + "<getBatchStatus xmlns=\"http://edefter.gib.gov.tr/ws\"><paketId>1234567890-201801-Y-000001</paketId></getBatchStatus></s:Body></s:Envelope>");
        CustomSoapMessageSigner.GetInstance(Module, Pin).Sign(doc);
        // The certificate is read before LogOut, because GetCertificate needs the logged-in
        // session.
        X509Certificate2 certificate = card.GetCertificate();
        card.LogOut();
        card.UnLoadModule();

        Assert.Contains("Test Mali Muhur", certificate.Subject);
        Assert.True(Verify(doc, certificate));
        // Changing the paketId text alters the digested Body, so the reference digest no longer
        // matches.
        doc.GetElementsByTagName("paketId")[0].InnerText = "1234567890-201801-Y-000002";
        Assert.False(Verify(doc, certificate));
    }

    private static bool Verify(XmlDocument doc, X509Certificate2 certificate)
    {
        WsuSignedXml signedXml = new WsuSignedXml(doc);
        signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
        return signedXml.CheckSignature(certificate, true);
    }

    /// <summary>
    /// Finds the signed Body by its wsu:Id.
    /// </summary>
    private class WsuSignedXml : SignedXml
    {
        public WsuSignedXml(XmlDocument doc) : base(doc) { }

        public override XmlElement GetIdElement(XmlDocument doc, string id)
        {
            // SignedXml's default lookup only matches Id attributes without a namespace, so this
            // matches an attribute named Id in any namespace, wsu:Id included.
            return (XmlElement)doc.SelectSingleNode("//*[@*[local-name()='Id']='" + id + "']");
        }
    }
}
