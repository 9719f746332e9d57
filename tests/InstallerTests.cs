/*
 * Checks that the service installer writes a config.ini beside its own assembly that the start
 * code then reads, and that the certificate helper makes a machine-named authority, issues
 * certificates signed by it, loads PFX files, judges expiry and removes certificates. The private
 * helpers build a throwaway self-signed RSA certificate and put certificates into, or look them up
 * in, the current user's Root store. The second test depends on RemoveCert and
 * RemoveCertsFromSelfCA to take back out of that store what it added.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Melvazo.HttpServer;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SimpleHttpServer;
using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallWritesTheConfigThatTheStartReads()
        {
            // A fresh GUID-named folder keeps repeated runs from meeting each other's files.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The DEB default language here comes back later as "de-de" from the started site.
            File.WriteAllText(Path.Combine(dir, "melvazo.ini"), "[VERSION]\nDefaultLang=DEB\n");
            // The folder reaches the installer only as the "path=" parameter of its context.
            var installer = new ProjectInstaller { Context = new InstallContext(null, new[] { "path=" + dir }) };

            installer.Install(new Hashtable());

            // Install writes config.ini beside the ProjectInstaller assembly, not into dir, so the
            // test reads it from there.
            string configIni = Path.Combine(Path.GetDirectoryName(typeof(ProjectInstaller).Assembly.Location), "config.ini");
            Assert.Equal(new[] { "[PATHBOB]", "PATH=" + dir, "[OPTIONS]", "DEBUG=0" }, File.ReadAllLines(configIni));
            // The site is started from exactly the text Install wrote, so a change to either
            // side's format breaks this test.
            using (var site = new Site(File.ReadAllText(configIni)))
            {
                // DEBUG=0 in the written config shows up as Program.LOG "0" once the server has
                // started.
                Assert.Equal("0", Program.LOG);
                Assert.Equal("de-de", site.Send("/file/GetDefaultLang").Body);
            }
            // config.ini is removed by hand because it lies in the assembly's folder, outside the
            // temporary one.
            File.Delete(configIni);
            Directory.Delete(dir, true);
        }

        /// <summary>A throwaway certificate whose validity ended at notAfter.</summary>
        private static X509Certificate2 Expired(DateTime notAfter)
        {
            var keys = new RsaKeyPairGenerator();
            // A new SecureRandom per call gives each certificate its own key pair.
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            // Issuer and subject are the same name, and the certificate is signed with its own
            // key, so it is self-signed.
            generator.SetIssuerDN(new X509Name("CN=old"));
            generator.SetSubjectDN(new X509Name("CN=old"));
            // The certificate was valid for one year, ending at notAfter.
            generator.SetNotBefore(notAfter.AddYears(-1));
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(pair.Public);
            // Only the encoded certificate is passed on, so the returned object holds no private
            // key.
            return new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private)).GetEncoded());
        }

        /// <summary>
        /// Adds the certificate to the current user's Root store so the helper's removal methods
        /// have something to find.
        /// </summary>
        private static void Install(X509Certificate2 cert)
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Building the copy from RawData keeps only the public certificate in the store.
                store.Add(new X509Certificate2(cert.RawData));
            }
        }

        /// <summary>
        /// Lookup is left to IsInstalledCert, over a store opened read-only.
        /// </summary>
        private static bool Installed(X509Certificate2 cert)
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                return X509CertificatesHelper.IsInstalledCert(store, cert);
            }
        }

        [Fact]
        public void CertificatesOfTheServersOwnAuthority()
        {
            X509Certificate2 ca = X509CertificatesHelper.CreateCertificateAuthorityCertificate();
            Assert.Equal("CN=" + Environment.MachineName, ca.Subject);
            Assert.True(ca.HasPrivateKey);
            // The authority starts at today's UTC midnight and ends exactly two years later.
            Assert.Equal(DateTime.UtcNow.Date, ca.NotBefore.ToUniversalTime());
            Assert.Equal(DateTime.UtcNow.Date.AddYears(2), ca.NotAfter.ToUniversalTime());
            Assert.True(((X509BasicConstraintsExtension)ca.Extensions["2.5.29.19"]).CertificateAuthority);

            X509Certificate2 cert = X509CertificatesHelper.CreateSelfSignedCertificate("CN=approval.example.test", ca);
            Assert.Equal(("CN=approval.example.test", ca.Subject), (cert.Subject, cert.Issuer));
            // BouncyCastle's Verify throws if the signature does not check against the authority's
            // public key.
            DotNetUtilities.FromX509Certificate(cert).Verify(DotNetUtilities.FromX509Certificate(ca).GetPublicKey());
            Assert.Contains(Environment.MachineName, System.Text.Encoding.ASCII.GetString(cert.Extensions["2.5.29.17"].RawData));
            Assert.False(((X509BasicConstraintsExtension)cert.Extensions["2.5.29.19"]).CertificateAuthority);

            string pfx = Path.GetTempFileName();
            File.WriteAllBytes(pfx, ca.Export(X509ContentType.Pfx, "pw"));
            Assert.Equal(ca.Thumbprint, X509CertificatesHelper.LoadCertificate(pfx, "pw").Thumbprint);
            // A wrong password gives null rather than an exception.
            Assert.Null(X509CertificatesHelper.LoadCertificate(pfx, "wrong"));
            File.WriteAllBytes(pfx, ca.Export(X509ContentType.Pfx, ""));
            // The one-argument overload loads a PFX exported with an empty password.
            Assert.Equal(ca.Thumbprint, X509CertificatesHelper.LoadCertificate(pfx).Thumbprint);

            // Expiry two days ago still counts as not revoked while four days ago counts as
            // revoked, so the cut lies between two and four days past NotAfter.
            Assert.False(X509CertificatesHelper.IsCertificateRevoked(ca));
            Assert.False(X509CertificatesHelper.IsCertificateRevoked(Expired(DateTime.UtcNow.AddDays(-2))));
            Assert.True(X509CertificatesHelper.IsCertificateRevoked(Expired(DateTime.UtcNow.AddDays(-4))));

            Install(cert);
            // With true, RemoveCert deletes the PFX file as well as the store entry.
            X509CertificatesHelper.RemoveCert(cert, pfx, true);
            Assert.False(Installed(cert));
            Assert.False(File.Exists(pfx));

            Install(ca);
            Install(cert);
            Assert.True(Installed(ca));
            // One call removes both the authority and the certificate it issued.
            X509CertificatesHelper.RemoveCertsFromSelfCA();
            Assert.False(Installed(ca));
            Assert.False(Installed(cert));
        }
    }
}
