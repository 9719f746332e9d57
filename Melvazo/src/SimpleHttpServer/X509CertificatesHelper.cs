/*
 * Creates RSA certificates with BouncyCastle and handles them as .NET X509Certificate2 objects: a
 * self-signed authority named after this computer, and certificates signed by such an authority.
 * Both creation paths share one secure random source per call, which feeds key generation, serial
 * numbers, signing and the PKCS#12 export. GenerateCertificate builds the signed certificate and
 * its extensions, and ConvertCertificate turns it into an X509Certificate2 that carries the
 * private key. Other methods load certificate files, check expiry, and find or remove certificates
 * in the current user's Root store.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace SimpleHttpServer
{
    /// <summary>
    /// Holds only static members, and the private constructor blocks instances, so callers use the
    /// class directly.
    /// </summary>
    public class X509CertificatesHelper
    {
        public static readonly string CA_NAME = "Approval";
        /// <summary>
        /// Read once when the type is first used. CN_NAME builds the "CN=" name that
        /// CreateCertificateAuthorityCertificate writes and RemoveCertsFromSelfCA matches, so both
        /// must see the same value.
        /// </summary>
        public static readonly string CN_NAME = SystemInformation.ComputerName;
        #region Constructors
        private X509CertificatesHelper() { }
        #endregion // Constructors

        #region Methods
        /// <summary>
        /// Issues a 4096-bit RSA certificate for subjectName, signed by ca. BasicConstraints marks
        /// it as not an authority.
        /// </summary>
        public static X509Certificate2 CreateSelfSignedCertificate(string subjectName, X509Certificate2 ca)
        {
            var random = GetSecureRandom();
            var subjectKeyPair = GenerateKeyPair(random, 4096);
            // ca must carry its private key, because the issuer key pair is taken from it to sign
            // the new certificate.
            var issuerKeyPair = DotNetUtilities.GetKeyPair(ca.PrivateKey);
            var subjectSerialNumber = GenerateSerialNumber(random);
            var issuerSerialNumber = new BigInteger(ca.GetSerialNumber());
            // The issuer name is ca's issuer, not ca's subject. For an authority made by
            // CreateCertificateAuthorityCertificate, both are "CN=" plus the computer name, so
            // RemoveCertsFromSelfCA also matches certificates issued here.
            var bouncyCertificate = GenerateCertificate(random, subjectName, subjectKeyPair, subjectSerialNumber, ca.IssuerName.Name, issuerKeyPair, issuerSerialNumber, false);
            var certificate = ConvertCertificate(bouncyCertificate, subjectKeyPair, random);
            return certificate;
        }
        public static X509Certificate2 CreateCertificateAuthorityCertificate()
        {
            var random = GetSecureRandom();
            var subjectKeyPair = GenerateKeyPair(random, 4096);
            // Self-signed: the same key pair and serial number act as both subject and issuer, so
            // the certificate is signed with its own private key.
            var issuerKeyPair = subjectKeyPair;
            var subjectSerialNumber = GenerateSerialNumber(random);
            var issuerSerialNumber = subjectSerialNumber;
            var bouncyCertificate = GenerateCertificate(random, $"CN={CN_NAME}", subjectKeyPair, subjectSerialNumber, $"CN={CN_NAME}", issuerKeyPair, issuerSerialNumber, true);
            var certificate = ConvertCertificate(bouncyCertificate, subjectKeyPair, random);
            return certificate;
        }
        private static SecureRandom GetSecureRandom()
        {
            // Since we're on Windows, we'll use the CryptoAPI one (on the assumption
            // that it might have access to better (i.e. more random) entropy sources).
            return new SecureRandom(new CryptoApiRandomGenerator());
        }
        private static Org.BouncyCastle.X509.X509Certificate GenerateCertificate(SecureRandom random, string subjectName, AsymmetricCipherKeyPair subjectKeyPair, BigInteger subjectSerialNumber,
            string issuerName, AsymmetricCipherKeyPair issuerKeyPair, BigInteger issuerSerialNumber, bool isCertificateAuthority)
        {
            var certificateGenerator = new X509V3CertificateGenerator();

            certificateGenerator.SetSerialNumber(subjectSerialNumber);

            var issuerDN = new X509Name(issuerName);
            certificateGenerator.SetIssuerDN(issuerDN);
            var subjectDN = new X509Name(subjectName);
            certificateGenerator.SetSubjectDN(subjectDN);
            // Validity starts at today's UTC midnight, not at the current instant. A certificate
            // made at 15:00 UTC is therefore valid from 00:00 that day until the same calendar
            // date two years later.
            var notBefore = DateTime.UtcNow.Date;
            var notAfter = notBefore.AddYears(2);
            certificateGenerator.SetNotBefore(notBefore);
            certificateGenerator.SetNotAfter(notAfter);

            // Subject public key
            certificateGenerator.SetPublicKey(subjectKeyPair.Public);

            // The authority key identifier records the issuer's public key, issuer name and serial
            // number. The subject key identifier records the new public key, so a chain can be
            // linked from one certificate to the next.
            AddAuthorityKeyIdentifier(certificateGenerator, issuerDN, issuerKeyPair, issuerSerialNumber);
            AddSubjectKeyIdentifier(certificateGenerator, subjectKeyPair);
            // Every certificate, the authority included, gets the local computer name as its only
            // DNS alternative name, whatever subjectName holds.
            AddSubjectAlternativeName(certificateGenerator, SystemInformation.ComputerName);
            // Added as a critical extension, so a verifier that cannot read BasicConstraints must
            // reject the certificate.
            AddBasicConstraints(certificateGenerator, isCertificateAuthority);

            // Generated Signature Algorithm
            var signatureFactory = new Asn1SignatureFactory("SHA256WithRSA", issuerKeyPair.Private, random);

            return certificateGenerator.Generate(signatureFactory);
        }
        private static BigInteger GenerateSerialNumber(SecureRandom random)
        {
            // Draws a random serial number from 1 up to Int64.MaxValue, so it is always positive
            // and fits in 63 bits.
            return BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(Int64.MaxValue), random);
        }
        private static AsymmetricCipherKeyPair GenerateKeyPair(SecureRandom random, int strength)
        {
            // strength is the RSA modulus size in bits; both public creators pass 4096.
            KeyGenerationParameters keyGenerationParameters = new KeyGenerationParameters(random, strength);

            RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(keyGenerationParameters);
            return keyPairGenerator.GenerateKeyPair();
        }
        private static void AddAuthorityKeyIdentifier(X509V3CertificateGenerator certificateGenerator, X509Name issuer, AsymmetricCipherKeyPair issuerKeyPair, BigInteger issuerSerialNumber)
        {
            AuthorityKeyIdentifier authorityKeyIdentifier = new AuthorityKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(issuerKeyPair.Public),
                new GeneralNames(new GeneralName(issuer)), issuerSerialNumber);

            certificateGenerator.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, authorityKeyIdentifier);
        }

        private static void AddBasicConstraints(X509V3CertificateGenerator certificateGenerator, bool isCertificateAuthority)
        {
            certificateGenerator.AddExtension(X509Extensions.BasicConstraints.Id, true, new BasicConstraints(isCertificateAuthority));
        }

        private static void AddSubjectKeyIdentifier(X509V3CertificateGenerator certificateGenerator, AsymmetricCipherKeyPair subjectKeyPair)
        {

            SubjectKeyIdentifier subjectKeyIdentifier = new SubjectKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public));

            certificateGenerator.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, subjectKeyIdentifier);
        }

        private static void AddSubjectAlternativeName(X509V3CertificateGenerator certificateGenerator, string subjectAlternativeName)
        {
            GeneralNames subjectAlternativeNames = new GeneralNames(new GeneralName(GeneralName.DnsName, subjectAlternativeName));

            certificateGenerator.AddExtension(X509Extensions.SubjectAlternativeName, false, subjectAlternativeNames);
        }
        /// <summary>
        /// Packs the certificate and its private key into an in-memory PKCS#12 file, then loads
        /// that file back as a .NET certificate, so the result has an accessible private key.
        /// </summary>
        private static X509Certificate2 ConvertCertificate(Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricCipherKeyPair subjectKeyPair, SecureRandom random)
        {
            // Now to convert the Bouncy Castle certificate to a .NET certificate, 
            // we create a PKCS12 store (a .PFX file) in 
            // memory, and add the public and private key to that store.
            Pkcs12Store store = new Pkcs12StoreBuilder().SetUseDerEncoding(true).Build();

            // The subject DN string is the alias for both the certificate entry and the key entry,
            // which ties the key to its one-certificate chain.
            var subjectDN = certificate.SubjectDN.ToString();

            var certificateEntry = new X509CertificateEntry(certificate);

            store.SetCertificateEntry(subjectDN, certificateEntry);

            store.SetKeyEntry(subjectDN, new AsymmetricKeyEntry(subjectKeyPair.Private), new X509CertificateEntry[] { certificateEntry });

            // The empty password must match between Save and the X509Certificate2 constructor, or
            // loading the bytes fails.
            var password = string.Empty;

            // merge into X509Certificate2:
            using (var stream = new MemoryStream())
            {
                // Byte-Array
                store.Save(stream, password.ToCharArray(), random);
                // Exportable lets the private key be exported again later. PersistKeySet keeps the
                // imported key in the key store after the object is gone.
                return new X509Certificate2(stream.ToArray(), password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
        }
        public static X509Certificate2 LoadCertificate(string path)
        {
            return LoadCertificate(path, string.Empty);
        }
        /// <summary>
        /// A CryptographicException, such as a wrong password or an unreadable file, is logged and
        /// turns into null, so callers must check for null. Other exceptions still reach the
        /// caller.
        /// </summary>
        public static X509Certificate2 LoadCertificate(string path, string password)
        {
            try
            {
                return new X509Certificate2(path, password);
            }
            catch (CryptographicException e)
            {
                Logger.Instance.Error(e);
                return null;
            }
        }
        public static X509Certificate2 LoadCertificate(string path, SecureString password)
        {
            try
            {
                return new X509Certificate2(path, password);
            }
            catch (CryptographicException e)
            {
                Logger.Instance.Error(e);
                return null;
            }
        }
        /// <summary>
        /// Tests only the expiration date, with three days of grace. An expiry five days ago
        /// returns true; an expiry two days ago, or any future date, returns false.
        /// </summary>
        public static bool IsCertificateRevoked(X509Certificate2 cert)
        {
            DateTime dt = DateTime.Parse(cert.GetExpirationDateString());
            if (dt < DateTime.UtcNow.AddDays(-3))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Removes cert from the current user's Root store, then optionally deletes its file. A
        /// null cert returns at once, so the file is left in place too.
        /// </summary>
        public static void RemoveCert(X509Certificate2 cert, string certPath, bool removeFile)
        {
            if (cert == null) { return; }
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    // A CryptographicException from removal is ignored, and the file is still
                    // deleted when removeFile is set.
                    store.Remove(cert);
                }
                catch (CryptographicException)
                {
                }
            }

            if (removeFile)
            {
                File.Delete(certPath);
            }
        }
        /// <summary>
        /// Clears every certificate in the current user's Root store whose issuer is "CN=" plus the
        /// computer name. That covers the authority made here and the certificates it issued.
        /// </summary>
        public static void RemoveCertsFromSelfCA()
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);

                // Removal happens while the enumerator is live, so it walks a copy of
                // store.Certificates: Mono hands back the store's own list.
                X509Certificate2Enumerator certEnum = new X509Certificate2Collection(store.Certificates).GetEnumerator();

                while (certEnum.MoveNext())
                {
                    X509Certificate2 cert = certEnum.Current;

                    // This is an exact string match on the issuer's distinguished name, so a name
                    // with extra attributes or different formatting is not removed.
                    if (cert.IssuerName.Name == $"CN={CN_NAME}")
                    {
                        try
                        {
                            store.Remove(cert);
                        }
                        catch (CryptographicException)
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The caller must pass a store that is already open. Nothing here opens or closes it.
        /// </summary>
        public static bool IsInstalledCert(X509Store store, X509Certificate2 cert)
        {
            X509Certificate2Enumerator certEnum = store.Certificates.GetEnumerator();

            while (certEnum.MoveNext())
            {
                X509Certificate2 existCert = certEnum.Current;

                // Two certificates count as the same only when their thumbprints match, which is a
                // hash of the whole encoded certificate. A reissued certificate with the same
                // subject therefore counts as not installed.
                if (cert.Thumbprint == existCert.Thumbprint)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion // Methods
    }
}
