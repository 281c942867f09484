/*
 * Gets a certificate's private key in two ways: A1 copies it into a new CSP container that is not
 * persisted, while A3 returns the certificate's own key object.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;

namespace BridaVik
{
    public class CryptoCertificado
    {
        public RSACryptoServiceProvider GetPrivateKeyA1(X509Certificate2 aCertificado)
        {
            RSACryptoServiceProvider rsaChave = new RSACryptoServiceProvider(new CspParameters(DadosAssinatura.PROV_RSA_AES)
            {
                KeyContainerName = Guid.NewGuid().ToString()
            });

            if (aCertificado.HasPrivateKey)
                rsaChave.FromXmlString(aCertificado.PrivateKey.ToXmlString(true));

            rsaChave.PersistKeyInCsp = false;

            return rsaChave;
        }

        public AsymmetricAlgorithm GetPrivateKeyA3(X509Certificate2 _Certificado)
        {
            // A null certificate throws ArgumentNullException instead of failing on the PrivateKey
            // access.
            if (_Certificado == null)
                throw new System.ArgumentNullException("_Certificado == null!");

            return _Certificado.PrivateKey;
        }
    }
}
