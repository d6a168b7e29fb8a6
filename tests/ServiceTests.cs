/*
 * Runs the four entry points end to end and checks their return codes, messages, written files and
 * the message boxes they open. Call runs each entry point while a background thread watches for a
 * WinForms form, records its title and closes it, so a failing call neither hangs nor goes unseen.
 * Send stores a package under a fresh id, which other tests then query or fetch. The fault test
 * skips the entry points and drives the card, the signer slot and WebServiceClient directly.
 */
using EDefterWebServis;
using EsyaSOAPSignature;
using EsyaSOAPSignature.SignerImp;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The card, the signer slot and the current folder are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The entry points as a host program calls them, against the SoftHSM2 token and EDefterServer that
/// stubs/start started. The tests run under xvfb-run, and a message box that a call opens is closed.
/// </summary>
public class ServiceTests
{
    private const string Module = SmartCardTests.Module;
    private const string Pin = SmartCardTests.Pin;
    /// <summary>
    /// The certificate path is four folders up from the test output folder, in stubs/server.
    /// </summary>
    private static readonly string ServerCertificate = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/server/server.der"));

    private static string NewId()
    {
        // The GUID suffix makes each id unique, so packages from different tests and runs do not
        // share a key in the server's memory.
        return "1234567890-201801-Y-" + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Runs an entry point; box gets the title of the message box it opened, which is then closed,
    /// or null.
    /// </summary>
    private static int Call(Func<int> entryPoint, out string box)
    {
        string title = null;
        bool done = false;
        Thread closer = new Thread(() =>
        {
            // The thread polls every 100 ms and stops at the first form it finds, or once the
            // entry point has returned and set done.
            while (!done && title == null)
            {
                Thread.Sleep(100);
                Form form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (form != null)
                {
                    title = form.Text;
                    // Close is queued with BeginInvoke to the thread that owns the form, instead
                    // of being called from this thread.
                    form.BeginInvoke((MethodInvoker)form.Close);
                }
            }
        });
        closer.IsBackground = true;
        closer.Start();
        int code = entryPoint();
        done = true;
        // Join waits for the closer thread to finish before title is read.
        closer.Join();
        // A box leaves its WinForms context on this thread; Mono's WCF would post later replies to it,
        // where nothing runs them, and wait until the timeout.
        SynchronizationContext.SetSynchronizationContext(null);
        box = title;
        return code;
    }

    private static string Send(byte[] content)
    {
        string id = NewId();
        string filePath = Path.Combine(Path.GetTempPath(), id + ".zip");
        // The file is named after the id, and the server keys the package by the file name without
        // its extension.
        File.WriteAllBytes(filePath, content);
        StringBuilder message = new StringBuilder();
        string box;
        Assert.Equal(0, Call(() => SoapSignatureNative.SendDocumentFile(1, Module, Pin, ServerCertificate, filePath, ref message), out box));
        Assert.Null(box);
        return id;
    }

    [Fact]
    public void SentPackageHasStatus0()
    {
        string id = Send(new byte[] { 1, 2, 3 });
        StringBuilder message = new StringBuilder();
        string box;
        Assert.Equal(0, Call(() => SoapSignatureNative.GetBatchStatus(1, Module, Pin, ServerCertificate, id, ref message), out box));
        Assert.Null(box);
        // The server puts the id into its status message, so finding it there shows that the
        // answer concerns this package.
        Assert.Contains(id, message.ToString());
    }

    [Fact]
    public void GetBatchStatus2OfUnknownIdReturns304WithoutBox()
    {
        StringBuilder message = new StringBuilder();
        string box;
        // An unknown id gets code 304 from the server, which GetBatchStatus2 returns with no box,
        // and the message still carries the server's text.
        Assert.Equal(304, Call(() => SoapSignatureNative.GetBatchStatus2(1, Module, Pin, ServerCertificate, NewId(), ref message), out box));
        Assert.Null(box);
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
        string box;
        Assert.Equal(0, Call(() => SoapSignatureNative.ReceiveDocumentFile(1, Module, Pin, ServerCertificate, id, dir, ref message), out box));
        Assert.Null(box);
        // The received file is id plus .zip inside dir, which is why dir is built with a trailing
        // separator.
        Assert.Equal(content, File.ReadAllBytes(dir + id + ".zip"));
    }

    [Fact]
    public void FailuresReturnCodeShowBoxAndReleaseCardAndFolder()
    {
        string id = Send(new byte[] { 1 });
        // This folder is never created, so sending a file from it and receiving into it both fail.
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        StringBuilder message = new StringBuilder();
        string before = Directory.GetCurrentDirectory();
        // Moving to the temp folder lets the asserts show that each failing entry point restores
        // the current folder.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        string box;
        try
        {
            Assert.Equal(-1, Call(() => SoapSignatureNative.SendDocumentFile(1, Module, Pin, ServerCertificate, missing + id + ".zip", ref message), out box));
            Assert.Equal("GIB e-Defter Sistem Hatası", box);
            Assert.Equal(-1, Call(() => SoapSignatureNative.GetBatchStatus(1, Module, Pin, ServerCertificate, "1234567890", ref message), out box));
            Assert.Equal(-1, Call(() => SoapSignatureNative.ReceiveDocumentFile(1, Module, Pin, ServerCertificate, id, missing, ref message), out box));
            // TrimEnd is needed because GetTempPath ends in a separator here while
            // GetCurrentDirectory does not.
            Assert.Equal(Path.GetTempPath().TrimEnd('/'), Directory.GetCurrentDirectory());

            // The wrong PIN 0000 gives -101, a different code from the -1 of the service failures
            // above, and a box with its own title.
            Assert.Equal(-101, Call(() => SoapSignatureNative.GetBatchStatus2(1, Module, "0000", ServerCertificate, id, ref message), out box));
            Assert.Equal("Akıllı Kart Sistem Hatası", box);
            Assert.Equal(Path.GetTempPath().TrimEnd('/'), Directory.GetCurrentDirectory());
        }
        finally
        {
            Directory.SetCurrentDirectory(before);
        }
    }

    [Fact]
    public void ServiceFaultBecomesResultCodeAndMessage()
    {
        string id = NewId();
        // These steps repeat what an entry point does: set the library folder as current, open the
        // card, put a signer in the shared slot, and undo it all afterwards.
        string before = AssemblyUtil.SetAssemblyPath();
        Pkcs11SmartCard card = SmartCardTests.Open(Module, Pin);
        SoapMessageSignerHolder.SoapMessageSigner = CustomSoapMessageSigner.GetInstance(Module, Pin);
        WsResult result = new WebServiceClient("https://edeftertest.gib.gov.tr/edefter/services/EDefterWsPort", ServerCertificate).ReceiveDocumentFile(id);
        card.LogOut();
        card.UnLoadModule();
        // The card and the folder are released before the asserts run.
        Directory.SetCurrentDirectory(before);

        // The server answers an unknown id for receive with a fault carrying 404, so this test
        // exercises Call's fault path and not a normal reply.
        Assert.Equal(404, result.ResultCode);
        Assert.Equal("Paket bulunamadı: " + id, result.Message);
        Assert.Null(result.Value);
    }
}
