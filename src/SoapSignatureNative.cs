/*
 * Native entry points that all follow the same sequence. Each enables and clears the log beside
 * the assembly, sets the assembly path, loads the license, then initializes, connects and logs in
 * to the smart card module with the PIN. It stores a signer for the message inspector and calls
 * one web-service operation against an endpoint chosen by isTest. Finally it fills message from
 * the reply, logs out and unloads the module. The card handle and the signer slot are static and
 * shared across calls. A nonzero service result is raised as a SoapException, which ends in an
 * error dialog.
 */
using EDefterWebServis;
using EsyaSOAPSignature;
using EsyaSOAPSignature.Logging;
using EsyaSOAPSignature.SignerImp;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Services.Protocols;
using System.Windows.Forms;


/// <summary>
/// Entry points for native callers; each returns the service result code, -101 on a smart card
/// error or -1 on any other error, and fills message.
/// </summary>
public class SoapSignatureNative
{
    private const string MESSAGE_GIB_EDEFTER_HATA = "GIB e-Defter Sistem Hatası";
    private const string MESSAGE_SMARTCARD_ERROR = "Akıllı Kart Sistem Hatası";

    /// <summary>
    /// Static so each entry point's finally block can reach the instance; it keeps the last
    /// instance between calls, except that GetBatchStatus2 clears it after a successful unload.
    /// </summary>
    internal static Pkcs11SmartCard pkcs11SmartCard;

    /// <summary>
    /// message is replaced with the service's message, not appended to; an exception before the
    /// reply leaves it as passed in.
    /// </summary>
    public static int SendDocumentFile(int isTest, string modulePath, string cardPin, string serverCertificatePath, string filePath, [MarshalAs(UnmanagedType.LPStr)] ref StringBuilder message)
    {
        int code = 0;
        string applicationPath = null;

        try
        {

            // Logging is set up first so that failures in every later step reach the log; Clear
            // truncates the file, so each call keeps only its own entries.
            LogBootstrap();

            // applicationPath is assigned only if SetAssemblyPath returns normally; the finally
            // block sets the current directory only when it is non-null.
            applicationPath = AssemblyUtil.SetAssemblyPath();

            // SetLicense reads its file from whatever the current directory is at this point.
            LicenseConfiguration.SetLicense();

            // The whole file is read into memory before any card step, so a missing file fails
            // here with code -1.
            byte[] buffer = File.ReadAllBytes(filePath);
            string fileName = Path.GetFileName(filePath);

            pkcs11SmartCard = Pkcs11SmartCard.GetInstance();
            pkcs11SmartCard.InitModule(modulePath);
            pkcs11SmartCard.Connect();
            pkcs11SmartCard.Login(cardPin);
            // The signer is stored after login; the message inspector reads it from
            // SoapMessageSignerHolder while the request is sent.
            SoapMessageSignerHolder.SoapMessageSigner = CustomSoapMessageSigner.GetInstance(modulePath, cardPin);

            // The package id is the file name without its extension, and EndpointAdress indexes
            // its dash-separated parts.
            string packageId = Path.GetFileNameWithoutExtension(filePath);

            WebServiceClient webServiceClient = new WebServiceClient(EndpointAdress(isTest, packageId), serverCertificatePath);
            WsResult response = webServiceClient.SendDocumentFile(buffer, fileName);

            // code keeps the service result even when a SoapException follows. For example, a
            // result of 5 shows the dialog and still returns 5.
            code = response.ResultCode;
            message = new StringBuilder();
            message.Append(response.Message);

            Logger.Log("SoapSignatureNative/SendDocumentFile/ : resultCode (" + code.ToString() + ")  resultMessage == " + response.Message);

            // Logout and unload run here on success; after an exception the finally block releases
            // the card and restores the working directory.
            pkcs11SmartCard.LogOut();
            pkcs11SmartCard.UnLoadModule();

            System.IO.Directory.SetCurrentDirectory(applicationPath);

            // A nonzero result raises a SoapException; the first catch shows an error dialog,
            // while code and message keep the service's values.
            if (response.ResultCode != 0)
                throwSoapException(response.Message);




        }
        catch (SoapException ex)
        {
            // This catch leaves code unchanged, so the caller still receives the service result
            // code.
            Logger.Log("SoapSignatureNative/SendDocumentFile/ :" + ex.Message);
            ShowMessage(MESSAGE_GIB_EDEFTER_HATA, ex.Message);
           
        }
        catch (SmartCardException se)
        {
            // Overrides whatever code held, including a result already received, with -101.
            code = -101;
            Logger.Log("SoapSignatureNative/SendDocumentFile/ :" + se.Message);
            ShowMessage(MESSAGE_SMARTCARD_ERROR, se.Message);
        }
        catch (Exception ex)
        {
            // Any other failure returns -1, for example a missing input file or a package id
            // without enough dash-separated parts.
            code = -1;
            Logger.Log("SoapSignatureNative/SendDocumentFile/ :" + ex.Message);
            ShowMessage(MESSAGE_GIB_EDEFTER_HATA, ex.Message);
        }
        finally
        {
            // Releasing the module closes the session, which logs the card out.
            if (pkcs11SmartCard != null)
                pkcs11SmartCard.UnLoadModule();
            if (applicationPath != null)
                System.IO.Directory.SetCurrentDirectory(applicationPath);
        }

        return code;
    }

    /// <summary>
    /// Same sequence as SendDocumentFile, but the package id is passed directly and only the batch
    /// status is queried; nothing is read from or written to disk.
    /// </summary>
    public static int GetBatchStatus(int isTest, string modulePath, string cardPin, string serverCertificatePath, string paketId, [MarshalAs(UnmanagedType.LPStr)] ref StringBuilder message)
    {
        int code = 0;
        string applicationPath = null;

        try
        {
            LogBootstrap();
            

            applicationPath = AssemblyUtil.SetAssemblyPath();

            LicenseConfiguration.SetLicense();

            pkcs11SmartCard = Pkcs11SmartCard.GetInstance();
            pkcs11SmartCard.InitModule(modulePath);
            pkcs11SmartCard.Connect();
            pkcs11SmartCard.Login(cardPin);
            SoapMessageSignerHolder.SoapMessageSigner = CustomSoapMessageSigner.GetInstance(modulePath, cardPin);
            
            WebServiceClient webServiceClient = new WebServiceClient(EndpointAdress(isTest, paketId), serverCertificatePath);
            WsResult response = webServiceClient.GetBatchStatus(paketId);

            code = response.ResultCode;
            message = new StringBuilder();
            message.Append(response.Message);
            Logger.Log("SoapSignatureNative/GetBatchStatus/ : resultCode (" + code.ToString() + ")  resultMessage == " + response.Message);

            pkcs11SmartCard.LogOut();
            pkcs11SmartCard.UnLoadModule();

            System.IO.Directory.SetCurrentDirectory(applicationPath);

            if (response.ResultCode != 0)
                throwSoapException(response.Message);


        }
        catch (SoapException ex)
        {
            Logger.Log("SoapSignatureNative/GetBatchStatus/ :" + ex.Message);
            ShowMessage(MESSAGE_GIB_EDEFTER_HATA, ex.Message);
           
        }
        catch (SmartCardException se)
        {
            code = -101;
            Logger.Log("SoapSignatureNative/GetBatchStatus/ :" + se.Message);
            ShowMessage(MESSAGE_SMARTCARD_ERROR, se.Message);
        }
        catch (Exception ex)
        {
            code = -1;
            Logger.Log("SoapSignatureNative/GetBatchStatus/ :" + ex.Message);
            ShowMessage(MESSAGE_GIB_EDEFTER_HATA, ex.Message);
        }
        finally
        {
            // Releasing the module closes the session, which logs the card out.
            if (pkcs11SmartCard != null)
                pkcs11SmartCard.UnLoadModule();
            if (applicationPath != null)
                System.IO.Directory.SetCurrentDirectory(applicationPath);
        }

        return code;
    }

   

    /// <summary>
    /// Differs from GetBatchStatus in two ways: the card handle is cleared after a successful
    /// unload, and a result of 304 is returned as is, without an exception or error dialog.
    /// </summary>
    public static int GetBatchStatus2(int isTest, string modulePath, string cardPin, string serverCertificatePath, string paketId, [MarshalAs(UnmanagedType.LPStr)] ref StringBuilder message)
    {
        int code = 0;
        string applicationPath = null;

        try
        {
            LogBootstrap();

            applicationPath = AssemblyUtil.SetAssemblyPath();

            LicenseConfiguration.SetLicense();

            pkcs11SmartCard = Pkcs11SmartCard.GetInstance();
            pkcs11SmartCard.InitModule(modulePath);
            pkcs11SmartCard.Connect();
            pkcs11SmartCard.Login(cardPin);
            SoapMessageSignerHolder.SoapMessageSigner = CustomSoapMessageSigner.GetInstance(modulePath, cardPin);

            WebServiceClient webServiceClient = new WebServiceClient(EndpointAdress(isTest, paketId), serverCertificatePath);
            WsResult response = webServiceClient.GetBatchStatus(paketId);

            code = response.ResultCode;
            message = new StringBuilder();
            message.Append(response.Message);
            Logger.Log("SoapSignatureNative/GetBatchStatus2/ : resultCode (" + code.ToString() + ")  resultMessage == " + response.Message);

            pkcs11SmartCard.LogOut();
            pkcs11SmartCard.UnLoadModule();
            // Clearing the field makes the finally block skip UnLoadModule on this path.
            pkcs11SmartCard = null;

            System.IO.Directory.SetCurrentDirectory(applicationPath);

            // Returning from inside try still runs the finally block, which sets the current
            // directory again.
            if (response.ResultCode == 304)
                return code;

            if (response.ResultCode != 0)
                throwSoapException(response.Message);


        }
        catch (SoapException ex)
        {
            Logger.Log("SoapSignatureNative/GetBatchStatus/ :" + ex.Message);
            ShowMessage(MESSAGE_GIB_EDEFTER_HATA, ex.Message);

        }
        catch (SmartCardException se)
        {
            code = -101;
            Logger.Log("SmartCardSignatureNative/GetBatchStatus/ :" + se.Message);
            ShowMessage(MESSAGE_SMARTCARD_ERROR, se.Message);
        }
        catch (Exception ex)
        {
            code = -1;
            Logger.Log("SoapSignatureNative/GetBatchStatus2/ :" + ex.Message);
            ShowMessage(MESSAGE_GIB_EDEFTER_HATA, ex.Message);
        }
        finally
        {
            // Releasing the module closes the session, which logs the card out.
            if (pkcs11SmartCard != null)
                pkcs11SmartCard.UnLoadModule();
            if (applicationPath != null)
                System.IO.Directory.SetCurrentDirectory(applicationPath);
        }

        return code;
    }

    /// <summary>
    /// dir is concatenated, not combined, so it must end with a path separator; for example, dir
    /// out\ plus attachment a.zip gives out\a.zip.
    /// </summary>
    public static int ReceiveDocumentFile(int isTest, string modulePath, string cardPin, string serverCertificatePath, string paketId, string dir, [MarshalAs(UnmanagedType.LPStr)] ref StringBuilder message)
    {
        int code = 0;
        string applicationPath = null;

        try
        {
            LogBootstrap();

            applicationPath = AssemblyUtil.SetAssemblyPath();

            LicenseConfiguration.SetLicense();

            pkcs11SmartCard = Pkcs11SmartCard.GetInstance();
            pkcs11SmartCard.InitModule(modulePath);
            pkcs11SmartCard.Connect();

            pkcs11SmartCard.Login(cardPin);
            SoapMessageSignerHolder.SoapMessageSigner = CustomSoapMessageSigner.GetInstance(modulePath, cardPin);

            WebServiceClient webServiceClient = new WebServiceClient(EndpointAdress(isTest, paketId), serverCertificatePath);
            WsResult response = webServiceClient.ReceiveDocumentFile(paketId);

            code = response.ResultCode;
            message = new StringBuilder();
            message.Append(response.Message);
            Logger.Log("SoapSignatureNative/ReceiveDocumentFile/ : resultCode (" + code.ToString() + ")  resultMessage == " + response.Message);

            EsyaSOAPSignature.EDefterServiceReference.attachment att = null;
            // The reply value is cast to the attachment type; a value of any other type throws
            // InvalidCastException, and the call returns -1.
            if (response.Value != null)
                att = (EsyaSOAPSignature.EDefterServiceReference.attachment)response.Value;


            pkcs11SmartCard.LogOut();
            pkcs11SmartCard.UnLoadModule();

            // The file is written after the card is released and before a nonzero result is
            // raised, so an attachment is saved even when the result code is nonzero.
            if (att != null)
            {
                // Path.GetFileName drops any directory part of the server's file name, so the file
                // is placed directly in dir; an existing file with that name is overwritten.
                string filePath = dir + Path.GetFileName(att.fileName);
                File.WriteAllBytes(filePath, att.binaryData);
            }
            


            System.IO.Directory.SetCurrentDirectory(applicationPath);

            if (response.ResultCode != 0)
                throwSoapException(response.Message);



        }
        catch (SoapException ex)
        {
            Logger.Log("SoapSignatureNative/ReceiveDocumentFile/ :" + ex.Message);
            ShowMessage(MESSAGE_GIB_EDEFTER_HATA, ex.Message);
         
        }
        catch (SmartCardException se)
        {
            code = -101;
            Logger.Log("SoapSignatureNative/ReceiveDocumentFile/ :" + se.Message);
            ShowMessage(MESSAGE_SMARTCARD_ERROR, se.Message);
        }
        catch (Exception ex)
        {
            code = -1;
            Logger.Log("SoapSignatureNative/ReceiveDocumentFile/ :" + ex.Message);
            ShowMessage(MESSAGE_GIB_EDEFTER_HATA, ex.Message);
        }
        finally
        {
            // Releasing the module closes the session, which logs the card out.
            if (pkcs11SmartCard != null)
                pkcs11SmartCard.UnLoadModule();
            if (applicationPath != null)
                System.IO.Directory.SetCurrentDirectory(applicationPath);
        }

        return code;
    }

    private static string LOG_FILE = "EsyaSOAPSignature.log";
    /// <summary>
    /// The log path is built from this assembly's directory, so it does not depend on the current
    /// directory the entry points change.
    /// </summary>
    private static void LogBootstrap()
    {
        string assemblyPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        string logFilePath = Path.Combine(assemblyPath, LOG_FILE);
        EsyaSOAPSignature.Logging.Logger.FilePath = logFilePath;
        EsyaSOAPSignature.Logging.Logger.Enabled = true;

        Logger.Clear();
    }

    private static void throwSoapException(string message)
    {
        // The message serves as both the exception text and the actor argument, with the server
        // fault code.
        throw new SoapException(message, SoapException.ServerFaultCode, message);
    }

    private static void ShowMessage(string title, string message)
    {
        // The dialog is modal, so the entry point does not return until the user closes it.
        System.Windows.Forms.MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
    }

   
    


    /// <summary>
    /// A type of 0 or 1 selects one of two fixed service URLs, and any other value returns an empty
    /// string. paketId needs at least two dash-separated parts, or three when it contains muhursuz
    /// in any letter case; otherwise indexing splitted throws and the caller returns -1.
    /// </summary>
    private static string EndpointAdress(int type, string paketId)
    {
        string[] splitted = paketId.Split('-');
        string ys = string.Empty;

        if (paketId.ToLower().Contains("muhursuz"))
            ys = splitted[2];
        else
            ys = splitted[1];

        int yil;

        if (ys.Length == 6)
            yil = Convert.ToInt32(ys.Substring(0, 4));
        else
            yil = DateTime.Now.Year;
        string url = string.Empty;

        if (type == 0)
        {
            url = "https://edefter.gib.gov.tr/edefter/services/EDefterWsPort";
        }
        if (type == 1)
        {
          
            url = "https://edeftertest.gib.gov.tr/edefter/services/EDefterWsPort";
           
        }

        return url;
    }



}
