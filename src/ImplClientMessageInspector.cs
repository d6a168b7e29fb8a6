/*
 * Intercepts SOAP traffic to sign outgoing requests and rebuild incoming replies. For a request
 * whose Action names one of three operations, BeforeSendRequest replaces the Action header and
 * serializes the message into an XmlDocument. It then has the signer stored in
 * SoapMessageSignerHolder sign that document and rebuilds the message from the XML with an added
 * HTTP User-Agent header. Other requests pass through unchanged. Every reply is written to XML and
 * read back into a new message.
 */
using System;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.Xml;
using EsyaSOAPSignature;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel.Security;
using System.IO;
using System.IO.Compression;
using EsyaSOAPSignature.Logging;

public class ImplClientMessageInspector : IClientMessageInspector
{
    public ISoapMessageSigner SoapMessageSigner { get; set; } 

    private X509Certificate2 SignCertificate = null;
   
    public ImplClientMessageInspector(X509Certificate2 signCertificate)
    {
        this.SignCertificate = signCertificate;
    }

    #region IClientMessageInspector Members

    /// <summary>
    /// WriteMessage consumes the reply, so reply is replaced with a new message read from the XML
    /// copy; the original cannot be read again.
    /// </summary>
    public void AfterReceiveReply(ref Message reply, object correlationState)
    {
        XmlDocument doc = new XmlDocument();
        MemoryStream ms = new MemoryStream();
        XmlWriter writer = XmlWriter.Create(ms);
        reply.WriteMessage(writer);
        writer.Flush();
        ms.Position = 0;
        doc.Load(ms);
        // SetLength(0) empties the stream so the re-serialized document starts at offset zero and
        // no old bytes remain past its end.
        ms.SetLength(0);
        writer = XmlWriter.Create(ms);
        doc.WriteTo(writer);
        writer.Flush();
        ms.Position = 0;
      


        XmlReader reader = XmlReader.Create(ms);
        // Int32.MaxValue as maxSizeOfHeaders removes the header size limit; the version is taken
        // from the original reply.
        reply = Message.CreateMessage(reader, Int32.MaxValue, reply.Version);
    }

    public Object BeforeSendRequest(ref Message request, IClientChannel channel)
    {
      
        // The Action header is looked up in the namespace of the first header. A message without
        // headers makes Headers[0] throw, and a missing Action header makes GetHeader throw.
        string action = request.Headers.GetHeader<string>("Action", request.Headers[0].Namespace);
        // The test is a case-insensitive substring match, so any Action containing one of the
        // three names, in any letter case, takes the signing path.
        if (action.ToLower().Contains("getbatchstatus") || action.ToLower().Contains("senddocumentfile") || action.ToLower().Contains("receivedocumentfile"))
        {
            XmlDocument doc = new XmlDocument();
            MemoryStream ms = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(ms);
            // The Action header in the no-addressing namespace is removed and replaced by one in
            // the SOAP 1.2 envelope namespace with a fixed value. FindHeader returns -1 when that
            // header is absent, and RemoveAt then throws.
            int headerIndexWithoutAddressing = request.Headers.FindHeader("Action", "http://schemas.microsoft.com/ws/2005/05/addressing/none");
            request.Headers.RemoveAt(headerIndexWithoutAddressing);

            MessageHeader actionHeader = MessageHeader.CreateHeader(
            "Action",
            "http://www.w3.org/2003/05/soap-envelope",
            "ORNEK E-DEFTER WEB SERVIS SOAP MESSAGE HEADER");
            request.Headers.Add(actionHeader);
            // The header change has to come before WriteMessage, because this XML snapshot is what
            // gets signed and sent.
            request.WriteMessage(writer);
            writer.Flush();
            ms.Position = 0;
            doc.Load(ms);


            ChangeMessage(doc);

            

          

            ms.SetLength(0);
            writer = XmlWriter.Create(ms);
            doc.WriteTo(writer);
            writer.Flush();
            ms.Position = 0;

            XmlReader reader = XmlReader.Create(ms);
            // The signed XML replaces the request, so everything the signer added travels on the
            // wire.
            request = Message.CreateMessage(reader, Int32.MaxValue, request.Version);

            // The HTTP property is attached to the rebuilt message; had it been added to the old
            // message, it would be lost when that message is replaced.
            HttpRequestMessageProperty requestProperty = new HttpRequestMessageProperty();
            requestProperty.Headers.Add("User-Agent", "PostmanRuntime / 7.37.3");
            request.Properties.Add(HttpRequestMessageProperty.Name, requestProperty);

          
        }

          
        // The returned object becomes the correlationState passed to AfterReceiveReply, which does
        // not use it.
        return request;
    }

    private void ChangeMessage(XmlDocument doc)
    {
        // The document returned by Sign is not kept, so the signer must modify doc in place for
        // the signature to be sent.
        this.SignRequestSoapMessage(doc);
    }


    public XmlDocument SignRequestSoapMessage(XmlDocument xmlDoc)
    {
        Logger.Log("ImplClientMessageInspector.SignRequestSoapMessage");
        // The signer is a process-wide static that the native entry points set before the client
        // is created. Without it, every matching request fails with this exception.
        ISoapMessageSigner signer = SoapMessageSignerHolder.SoapMessageSigner;
        if (signer == null)
            throw new Exception("SoapMessageSignerHolder.SoapMessageSignerHolder üzerinde ISoapMessageSigner implementasyonu bulunamadı !");

        return signer.Sign(xmlDoc);
    }
   
    #endregion
}
