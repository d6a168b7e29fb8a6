using System.Xml;

namespace EsyaSOAPSignature
{
    /// <summary>
    /// Signs an outgoing SOAP envelope; the inspector uses only the changes made in place to the
    /// document.
    /// </summary>
    public interface ISoapMessageSigner
    {
        XmlDocument Sign(XmlDocument soapMessage);
    }
}
