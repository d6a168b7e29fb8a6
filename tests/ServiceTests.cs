using EDefterWebServis;
using EsyaSOAPSignature;
using EsyaSOAPSignature.SignerImp;
using System;
using System.IO;
using System.Text;
using Xunit;

// The card, the signer slot and the current folder are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The entry points as a host program calls them, against the SoftHSM2 token and EDefterServer that
/// stubs/start started. The tests run with no display, so a message box throws.
/// </summary>
public class ServiceTests
{
    private const string Module = SmartCardTests.Module;
    private const string Pin = SmartCardTests.Pin;
    private static readonly string ServerCertificate = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/server/server.der"));

    private static string NewId()
    {
        return "1234567890-201801-Y-" + Guid.NewGuid().ToString("N");
    }

    private static string Send(byte[] content)
    {
        string id = NewId();
        string filePath = Path.Combine(Path.GetTempPath(), id + ".zip");
        File.WriteAllBytes(filePath, content);
        StringBuilder message = new StringBuilder();
        Assert.Equal(0, SoapSignatureNative.SendDocumentFile(1, Module, Pin, ServerCertificate, filePath, ref message));
        return id;
    }

    [Fact]
    public void SentPackageHasStatus0()
    {
        string id = Send(new byte[] { 1, 2, 3 });
        StringBuilder message = new StringBuilder();
        Assert.Equal(0, SoapSignatureNative.GetBatchStatus(1, Module, Pin, ServerCertificate, id, ref message));
        Assert.Contains(id, message.ToString());
    }

    [Fact]
    public void GetBatchStatus2OfUnknownIdReturns304WithoutBox()
    {
        StringBuilder message = new StringBuilder();
        Assert.Equal(304, SoapSignatureNative.GetBatchStatus2(1, Module, Pin, ServerCertificate, NewId(), ref message));
        Assert.NotEqual("", message.ToString());
    }

    [Fact]
    public void ReceiveDocumentFileWritesSentBytesIntoDir()
    {
        byte[] content = Guid.NewGuid().ToByteArray();
        string id = Send(content);
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(dir);
        StringBuilder message = new StringBuilder();
        Assert.Equal(0, SoapSignatureNative.ReceiveDocumentFile(1, Module, Pin, ServerCertificate, id, dir, ref message));
        Assert.Equal(content, File.ReadAllBytes(dir + id + ".zip"));
    }

    [Fact]
    public void ServiceFaultBecomesResultCodeAndMessage()
    {
        string id = NewId();
        string before = AssemblyUtil.SetAssemblyPath();
        Pkcs11SmartCard card = SmartCardTests.Open(Module, Pin);
        SoapMessageSignerHolder.SoapMessageSigner = CustomSoapMessageSigner.GetInstance(Module, Pin);
        WsResult result = new WebServiceClient("https://edeftertest.gib.gov.tr/edefter/services/EDefterWsPort", ServerCertificate).ReceiveDocumentFile(id);
        card.LogOut();
        card.UnLoadModule();
        Directory.SetCurrentDirectory(before);

        Assert.Equal(404, result.ResultCode);
        Assert.Equal("Paket bulunamadı: " + id, result.Message);
        Assert.Null(result.Value);
    }
}
