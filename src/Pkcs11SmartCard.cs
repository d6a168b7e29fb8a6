/*
 * Wraps a PKCS#11 module behind one process-wide instance. InitModule loads the library, Connect
 * opens a read-only session on the first slot that has a token, and Login authenticates the user;
 * only after that can GetCertificate and Sign query the session. The calls must come in that
 * order, because each one uses the library or session field that the call before it set.
 * UnLoadModule disposes both fields and clears them, so InitModule can start over. Every public
 * call except UnLoadModule runs through Run, which attaches the name of the step to any failure.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace EsyaSOAPSignature
{
    /// <summary>
    /// The smart card reached through its PKCS#11 module; the one shared instance holds the loaded
    /// module and the open session. Every card failure is thrown as a SmartCardException.
    /// </summary>
    public class Pkcs11SmartCard
    {
        private static Pkcs11SmartCard instance;

        private Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        private IPkcs11Library library;
        private ISession session;

        private Pkcs11SmartCard() { }

        public static Pkcs11SmartCard GetInstance()
        {
            if (instance == null)
                instance = new Pkcs11SmartCard();
            return instance;
        }

        public void InitModule(string modulePath)
        {
            // A module left loaded by an earlier failed call is released first.
            UnLoadModule();
            Run("Akıllı kart modülü yüklenemedi (" + modulePath + ")", () => library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, modulePath, AppType.MultiThreaded));
        }

        public void Connect()
        {
            // Indexing [0] on an empty slot list throws, and Run turns that into the not-found
            // message. When several tokens are present, the first one listed is used.
            Run("Takılı akıllı kart bulunamadı", () => session = library.GetSlotList(SlotsType.WithTokenPresent)[0].OpenSession(SessionType.ReadOnly));
        }

        public void Login(string cardPin)
        {
            // The lambda returns the session only because Run needs a value. On a wrong PIN, the
            // library's error text follows the step message.
            Run("Akıllı karta giriş yapılamadı", () => { session.Login(CKU.CKU_USER, cardPin); return session; });
        }

        public void LogOut()
        {
            Run("Akıllı karttan çıkış yapılamadı", () => { session.Logout(); return session; });
        }

        /// <summary>
        /// Fields that are already null are skipped, so this can run before any InitModule. The
        /// session is disposed before the library it came from.
        /// </summary>
        public void UnLoadModule()
        {
            if (session != null)
                session.Dispose();
            if (library != null)
                library.Dispose();
            session = null;
            library = null;
        }

        /// <summary>
        /// The seal certificate, the first certificate on the card.
        /// </summary>
        public X509Certificate2 GetCertificate()
        {
            return Run("Akıllı kartta mühür sertifikası bulunamadı", () => new X509Certificate2(GetAttribute(FindObject(CKO.CKO_CERTIFICATE, null), CKA.CKA_VALUE)));
        }

        /// <summary>
        /// Signs data with RSA-SHA256 by the private key that has the certificate's id.
        /// </summary>
        public byte[] Sign(byte[] data)
        {
            return Run("Akıllı kart ile imzalanamadı", () =>
            {
                // The private key is looked up by the CKA_ID of the same first certificate that
                // GetCertificate returns, so the signature matches that certificate's key.
                byte[] id = GetAttribute(FindObject(CKO.CKO_CERTIFICATE, null), CKA.CKA_ID);
                IObjectHandle privateKey = FindObject(CKO.CKO_PRIVATE_KEY, id);
                // CKM_SHA256_RSA_PKCS hashes on the card, so callers pass the raw bytes and not a
                // digest.
                return session.Sign(factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), privateKey, data);
            });
        }

        /// <summary>
        /// With a null id the template filters by class only; with an id, the class and the id must
        /// both match. Of several matches the first is taken, and finding none throws, which Run
        /// then wraps.
        /// </summary>
        private IObjectHandle FindObject(CKO objectClass, byte[] id)
        {
            List<IObjectAttribute> template = new List<IObjectAttribute>();
            template.Add(factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass));
            if (id != null)
                template.Add(factories.ObjectAttributeFactory.Create(CKA.CKA_ID, id));

            List<IObjectHandle> found = session.FindAllObjects(template);
            if (found.Count == 0)
                throw new Exception(objectClass + " yok");
            return found[0];
        }

        private byte[] GetAttribute(IObjectHandle handle, CKA attribute)
        {
            // Only one attribute is requested, so the returned list has a single entry.
            return session.GetAttributeValue(handle, new List<CKA> { attribute })[0].GetValueAsByteArray();
        }

        private static T Run<T>(string message, Func<T> action)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                // The message reads as "step message: inner message", and the original exception
                // is kept as the inner exception.
                throw new SmartCardException(message + ": " + ex.Message, ex);
            }
        }
    }
}
