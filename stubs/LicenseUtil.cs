// Stand-in for LicenseUtil of the outside signature library (ma3api), which no package registry
// serves. It can validate no licence, so it always refuses.
using System;
using System.IO;

namespace tr.gov.tubitak.uekae.esya.api.common.util
{
    public class LicenseUtil
    {
        public static void setLicenseXml(Stream licenseXml)
        {
            throw new Exception("Lisans geçerli değil: bu yer tutucu hiçbir lisansı doğrulayamaz.");
        }
    }
}
