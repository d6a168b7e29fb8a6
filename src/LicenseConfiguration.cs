/*
 * Loads the license XML named ma3api-lisans.xml from the current working directory into the
 * signing library. Any failure, such as a missing file, is only logged and the caller continues.
 */
using EsyaSOAPSignature.Logging;
using System;
using System.IO;
using tr.gov.tubitak.uekae.esya.api.common.util;

public class LicenseConfiguration
{
    public static void SetLicense()
    {
        try
        {
            string currentd = System.IO.Directory.GetCurrentDirectory();
            string path = currentd + "\\ma3api-lisans.xml";

            LicenseUtil.setLicenseXml(new FileStream(path, FileMode.Open, FileAccess.Read));

            Logger.Log("LicenseFilePath: " + path);
        }
        catch (Exception ex)
        {
            Logger.Log(ex.Message);

        }
    }
}
