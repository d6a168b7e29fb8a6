/*
 * Builds a WS-Security signature into a SOAP 1.2 envelope by hand. It tags the Body with wsu:Id
 * "Body", adds a BinarySecurityToken holding the card's certificate, and hashes the exclusively
 * canonicalized Body with SHA-256 into a SignedInfo that references #Body. The card then signs the
 * canonical bytes of that SignedInfo. The Signature is assembled as a separate document and
 * imported into a wsse:Security element, which is placed first in the Header.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace EsyaSOAPSignature.SignerImp
{
    /// <summary>
    /// Signs the Body of a SOAP 1.2 request in a WS-Security header with the seal certificate of
    /// the card session that the entry point opened; the card itself makes the signature value.
    /// </summary>
    public class CustomSoapMessageSigner : ISoapMessageSigner
    {
        private const string SOAP12 = "http://www.w3.org/2003/05/soap-envelope";
        private const string WSSE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string WSU = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string X509V3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
        private const string BASE64 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

        private Pkcs11SmartCard smartCard;

        private CustomSoapMessageSigner(Pkcs11SmartCard smartCard)
        {
            this.smartCard = smartCard;
        }

        /// <summary>
        /// The card must already be loaded from modulePath, connected and logged in with cardPin.
        /// </summary>
        public static CustomSoapMessageSigner GetInstance(string modulePath, string cardPin)
        {
            return new CustomSoapMessageSigner(Pkcs11SmartCard.GetInstance());
        }

        public XmlDocument Sign(XmlDocument soapMessage)
        {
            XmlElement envelope = soapMessage.DocumentElement;
            // An empty node list gives null at [0], so an envelope without a SOAP 1.2 Body fails
            // at the attribute append below.
            XmlElement body = (XmlElement)envelope.GetElementsByTagName("Body", SOAP12)[0];
            XmlElement header = (XmlElement)envelope.GetElementsByTagName("Header", SOAP12)[0];
            if (header == null)
                header = (XmlElement)envelope.InsertBefore(soapMessage.CreateElement(envelope.Prefix, "Header", SOAP12), body);

            // The fixed id "Body" is what the Reference URI #Body points at, and a verifier
            // locates the element through this wsu:Id attribute.
            body.Attributes.Append(WsuId(soapMessage, "Body"));

            XmlElement security = soapMessage.CreateElement("wsse", "Security", WSSE);
            XmlElement token = soapMessage.CreateElement("wsse", "BinarySecurityToken", WSSE);
            token.SetAttribute("EncodingType", BASE64);
            token.SetAttribute("ValueType", X509V3);
            token.Attributes.Append(WsuId(soapMessage, "X509Token"));
            // The token's id "X509Token" is what the wsse:Reference in KeyInfo names, so a
            // receiver can find the certificate that checks the signature.
            token.InnerText = Convert.ToBase64String(smartCard.GetCertificate().RawData);
            security.AppendChild(token);

            // The digest is computed after the wsu:Id is added, because that attribute is part of
            // the signed Body. A verifier recomputes it over the same exclusive canonical form.
            string digest = Convert.ToBase64String(SHA256.Create().ComputeHash(Canonicalize(body.OuterXml)));
            // SignedInfo is written as text and declares the ds namespace itself. Its canonical
            // bytes are therefore the same when it stands alone here and when it sits inside the
            // Signature element that a verifier reads.
            string signedInfo = "<ds:SignedInfo xmlns:ds=\"" + SignedXml.XmlDsigNamespaceUrl + "\">"
                + "<ds:CanonicalizationMethod Algorithm=\"" + SignedXml.XmlDsigExcC14NTransformUrl + "\"/>"
                + "<ds:SignatureMethod Algorithm=\"" + SignedXml.XmlDsigRSASHA256Url + "\"/>"
                + "<ds:Reference URI=\"#Body\"><ds:Transforms><ds:Transform Algorithm=\"" + SignedXml.XmlDsigExcC14NTransformUrl + "\"/></ds:Transforms>"
                + "<ds:DigestMethod Algorithm=\"" + SignedXml.XmlDsigSHA256Url + "\"/><ds:DigestValue>" + digest + "</ds:DigestValue></ds:Reference></ds:SignedInfo>";
            // The card hashes and signs the canonical SignedInfo, and the base64 of its output
            // becomes the SignatureValue.
            string signatureValue = Convert.ToBase64String(smartCard.Sign(Canonicalize(signedInfo)));

            XmlDocument signature = new XmlDocument();
            // The Signature is parsed in its own document and then imported, because a node cannot
            // be appended directly to a different XmlDocument.
            signature.LoadXml("<ds:Signature xmlns:ds=\"" + SignedXml.XmlDsigNamespaceUrl + "\">" + signedInfo
                + "<ds:SignatureValue>" + signatureValue + "</ds:SignatureValue>"
                + "<ds:KeyInfo><wsse:SecurityTokenReference xmlns:wsse=\"" + WSSE + "\"><wsse:Reference URI=\"#X509Token\" ValueType=\"" + X509V3 + "\"/></wsse:SecurityTokenReference></ds:KeyInfo></ds:Signature>");
            security.AppendChild(soapMessage.ImportNode(signature.DocumentElement, true));

            // Security goes ahead of any children the Header already has.
            header.InsertBefore(security, header.FirstChild);
            // The caller's document is returned, changed in place.
            return soapMessage;
        }

        private static XmlAttribute WsuId(XmlDocument document, string id)
        {
            XmlAttribute attribute = document.CreateAttribute("wsu", "Id", WSU);
            attribute.Value = id;
            return attribute;
        }

        /// <summary>
        /// Exclusive canonical form of the element written in xml.
        /// </summary>
        private static byte[] Canonicalize(string xml)
        {
            XmlDocument document = new XmlDocument();
            // Whitespace is preserved so that the canonical bytes follow the text exactly as it
            // was written.
            document.PreserveWhitespace = true;
            document.LoadXml(xml);

            XmlDsigExcC14NTransform transform = new XmlDsigExcC14NTransform();
            transform.LoadInput(document);
            // Asking GetOutput for a Stream yields the UTF-8 canonical bytes, which are copied out
            // into an array.
            MemoryStream output = new MemoryStream();
            ((Stream)transform.GetOutput(typeof(Stream))).CopyTo(output);
            return output.ToArray();
        }
    }
}
