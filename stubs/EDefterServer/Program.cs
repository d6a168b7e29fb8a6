// Stand-in for the e-ledger (e-Defter) SOAP web service, for local tries and tests only; stubs/start
// builds it and starts it on 127.0.0.1:443. It answers sendDocumentFile, getBatchStatus and
// receiveDocumentFile as the library's proxy sends them (SOAP 1.2, MTOM or plain text, answered in the
// same encoding), refuses a request whose WS-Security signature over the Body does not verify against
// the certificate in its BinarySecurityToken, and keeps the received packages in memory.
using System.Collections.Concurrent;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";
const string Ns = "http://edefter.gib.gov.tr/ws";
const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

var packages = new ConcurrentDictionary<string, (string FileName, byte[] Data)>();
var app = WebApplication.Create(args);

app.MapPost("/edefter/services/EDefterWsPort", async (HttpContext context) =>
{
    var received = new MemoryStream();
    await context.Request.Body.CopyToAsync(received);
    string contentType = context.Request.ContentType ?? "";
    bool mtom = contentType.StartsWith("multipart/related");
    var envelope = new XmlDocument { PreserveWhitespace = true };
    envelope.Load(new MemoryStream(mtom ? MtomRoot(received.ToArray(), contentType) : received.ToArray()));

    var operation = (XmlElement)envelope.GetElementsByTagName("Body", Soap12)[0]!.SelectSingleNode("*")!;
    string Text(string name) => operation.GetElementsByTagName(name, Ns)[0]?.InnerText ?? "";
    string id = Text("paketId");
    if (!SignedBody(envelope))
        return await Fault(context.Response, mtom, 401, "İsteğin imzası doğrulanamadı");
    if (operation.LocalName == "sendDocumentFile")
    {
        string fileName = Text("fileName");
        packages[Path.GetFileNameWithoutExtension(fileName)] = (fileName, Convert.FromBase64String(Text("binaryData")));
        return await Reply(context.Response, mtom, operation.LocalName, 0, "Paket alındı: " + fileName, "");
    }
    if (operation.LocalName == "getBatchStatus")
        return packages.ContainsKey(id)
            ? await Reply(context.Response, mtom, operation.LocalName, 0, "Paket işlendi: " + id, "")
            : await Reply(context.Response, mtom, operation.LocalName, 304, "Paket bulunamadı: " + id, "");
    if (!packages.TryGetValue(id, out var package))
        return await Fault(context.Response, mtom, 404, "Paket bulunamadı: " + id);
    return await Reply(context.Response, mtom, operation.LocalName, 0, "Paket sonucu: " + package.FileName,
        "<attachment><binaryData>" + Convert.ToBase64String(package.Data) + "</binaryData><fileName>"
        + SecurityElement.Escape(package.FileName) + "</fileName></attachment>");
});
app.Run();

static Task<IResult> Reply(HttpResponse response, bool mtom, string operation, int code, string message, string attachment)
{
    return Send(response, mtom, "<" + operation + "Response xmlns=\"" + Ns + "\"><" + operation + "Result>" + attachment
        + "<code>" + code + "</code><message>" + SecurityElement.Escape(message) + "</message></" + operation + "Result></"
        + operation + "Response>");
}

static Task<IResult> Fault(HttpResponse response, bool mtom, int code, string message)
{
    response.StatusCode = 500;
    message = SecurityElement.Escape(message);
    return Send(response, mtom, "<s:Fault><s:Code><s:Value>s:Receiver</s:Value></s:Code><s:Reason><s:Text xml:lang=\"tr\">"
        + message + "</s:Text></s:Reason><s:Detail><WSFault xmlns=\"" + Ns + "\"><code>" + code + "</code><message>"
        + message + "</message></WSFault></s:Detail></s:Fault>");
}

static async Task<IResult> Send(HttpResponse response, bool mtom, string body)
{
    string xml = "<s:Envelope xmlns:s=\"" + Soap12 + "\"><s:Body>" + body + "</s:Body></s:Envelope>";
    string boundary = "uuid:" + Guid.NewGuid();
    response.ContentType = mtom
        ? "multipart/related; type=\"application/xop+xml\"; boundary=\"" + boundary + "\"; start=\"<root>\"; start-info=\"application/soap+xml\""
        : "application/soap+xml; charset=utf-8";
    if (mtom)
        xml = "--" + boundary + "\r\nContent-ID: <root>\r\nContent-Transfer-Encoding: binary\r\n"
            + "Content-Type: application/xop+xml; charset=utf-8; type=\"application/soap+xml\"\r\n\r\n" + xml + "\r\n--" + boundary + "--\r\n";
    await response.Body.WriteAsync(Encoding.UTF8.GetBytes(xml));
    return Results.Empty;
}

// The XML part of an MTOM request. Mono sends no boundary in the HTTP Content-Type: the body then
// starts with its own MIME headers, which name it.
static byte[] MtomRoot(byte[] data, string contentType)
{
    string text = Encoding.Latin1.GetString(data);
    Match boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)");
    if (!boundary.Success)
        boundary = Regex.Match(text.Substring(0, text.IndexOf("\r\n\r\n")), "boundary=\"?([^\";\r\n]+)");
    string root = text.Split("--" + boundary.Groups[1].Value)[1];
    return Encoding.Latin1.GetBytes(root.Substring(root.IndexOf("\r\n\r\n") + 4));
}

static bool SignedBody(XmlDocument envelope)
{
    var body = (XmlElement)envelope.GetElementsByTagName("Body", Soap12)[0]!;
    var signature = (XmlElement?)envelope.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
    var token = envelope.GetElementsByTagName("BinarySecurityToken", Wsse)[0];
    if (signature == null || token == null)
        return false;
    var signedXml = new WsuSignedXml(envelope);
    signedXml.LoadXml(signature);
    return signedXml.SignedInfo!.References.Count == 1
        && ((Reference)signedXml.SignedInfo.References[0]!).Uri == "#" + body.GetAttribute("Id", WsuSignedXml.Wsu)
        && signedXml.CheckSignature(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(token.InnerText)), true);
}

// Finds a signed element by its wsu:Id.
class WsuSignedXml(XmlDocument document) : SignedXml(document)
{
    public const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    public override XmlElement? GetIdElement(XmlDocument? document, string idValue) =>
        document!.SelectNodes("//*")!.Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("Id", Wsu) == idValue);
}
