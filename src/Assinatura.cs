using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace BridaVik
{
    class Assinatura
    {
        public X509Certificate2 CarregaCertificado(string asDiretorio, string asSenha)
        {
            string certificadoBase64 = File.ReadAllText(asDiretorio);
            X509Certificate2 certificado = null;

            // Se cair na condição, o certificado é um arquivo e não em Base64.
            if (string.IsNullOrEmpty(certificadoBase64) || certificadoBase64.Length % 4 != 0 ||
                certificadoBase64.Contains(" ") || certificadoBase64.Contains("\t") || certificadoBase64.Contains("\r") || certificadoBase64.Contains("\n"))
            {
                certificado = new X509Certificate2(asDiretorio, asSenha, X509KeyStorageFlags.Exportable);
            }
            else // Caso contrário, tenta converter o Base64 em array de bytes.
            {
                certificado = new X509Certificate2(Convert.FromBase64String(File.ReadAllText(asDiretorio)), asSenha, X509KeyStorageFlags.Exportable);
            }

            return certificado;
        }

        public string AssinarXml(X509Certificate2 acertificado, string asTag, string asXml, string asDigest, string asSignature, string asCanonicalization, AsymmetricAlgorithm key)
        {
            asXml = asXml.Replace("\r", "").Replace("\n", "");

            try
            {
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), asSignature);

                // Cria o objeto DOM.
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;

                // Carrega o arquivo XML
                doc.LoadXml(asXml);

                SignedXml signedXml = new SignedXml(doc);
                signedXml.SigningKey = key;

                signedXml.SignedInfo.CanonicalizationMethod = asCanonicalization;
                signedXml.SignedInfo.SignatureMethod = asSignature;

                // Cria uma referencia XML para ser assinada
                Reference reference = new Reference("");
                
                foreach (XmlAttribute item in doc.GetElementsByTagName(asTag).Item(0).Attributes)
                {
                    if (item.Name.ToLower() == "id")
                        reference.Uri = "#" + item.InnerText;
                }

                // Adiciona uma transformacao.
                XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
                env.Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";
                XmlDsigEnvelopedSignatureTransform c14m = new XmlDsigEnvelopedSignatureTransform();
                c14m.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
                
                reference.AddTransform(env);
                reference.AddTransform(c14m);

                reference.DigestMethod = asDigest;
                signedXml.AddReference(reference);
                signedXml.KeyInfo = GetKeyInfo(acertificado);

                // Gera a assinatura do arquivo
                signedXml.ComputeSignature();
                signedXml.CheckSignature(acertificado, true);

                // Captura o elemento <Signature/>
                XmlElement xmlDigitalSignature = signedXml.GetXml();

                // Adiciona o elemento ao arquivo xml
                doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

                return doc.InnerXml;
            }
            catch (NotSupportedException ns)
            {
                return "-1 Não foi possível encontrar o .NET 4.0, favor reinstalar o Domínio Contábil.";
            }
            catch (NotImplementedException ni)
            {
                return "-1 Não foi possível encontrar o .NET 4.0, favor reinstalar o Domínio Contábil.";
            }
            catch (InvalidOperationException io)
            {
                return "-1 Não foi possível encontrar o .NET 4.0, favor reinstalar o Domínio Contábil.";
            }
            catch (CryptographicException ce)
            {
                return TrataCriptoException(ce);
            }
            catch (Exception ex)
            {
                return "-1 " + ex.Source + ex.Message;
            }
        }

        /// <summary>
        /// Gerar o KeyInfo com o X509Data do certificado.
        /// </summary>
        public static KeyInfo GetKeyInfo(X509Certificate2 X509Cert)
        {
            KeyInfo keyInfo = new KeyInfo();
            XmlDocument doc = new XmlDocument();
            XmlElement keyInfoElement = doc.CreateElement("KeyInfo", "http://www.w3.org/2000/09/xmldsig#");
            XmlElement x509DataElement = doc.CreateElement("X509Data", "http://www.w3.org/2000/09/xmldsig#");
            XmlElement x509CertElement = doc.CreateElement("X509Certificate", "http://www.w3.org/2000/09/xmldsig#");

            // Preenche o certificado
            x509CertElement.AppendChild(doc.CreateTextNode(Convert.ToBase64String(X509Cert.GetRawCertData())));
            x509DataElement.AppendChild(x509CertElement);
            keyInfoElement.AppendChild(x509DataElement);

            keyInfo.LoadXml(keyInfoElement);

            return keyInfo;
        }

        /// <summary>
        /// Assinatura de arquivo digital usando PFX (A1).
        /// </summary>
        public string AssinarXml(string asArquivoCertificado, string asSenha, string asTag, string asXml, string asDigest, string asSignature, string asCanonicalization)
        {
            X509Certificate2 certificado = null;
            RSACryptoServiceProvider rsaKey = null;
            string ret = "";

            try
            {
                // Tenta carregar o certificado.
                certificado = CarregaCertificado(asArquivoCertificado, asSenha);

                if (certificado != null)
                {
                    // Carrega a chave RSA criptográfica.
                    CryptoCertificado crypto = new CryptoCertificado();
                    rsaKey = crypto.GetPrivateKeyA1(certificado);

                    ret = AssinarXml(certificado, asTag, asXml, asDigest, asSignature, asCanonicalization, rsaKey);
                }
                else
                {
                    ret = "-1 Não foi possível obter o certificado";
                }
            }
            catch (Exception ex)
            {
                ret = "-1 " + ex.Message;
            }
            finally
            {
                if (rsaKey != null)
                    rsaKey.Clear();
                if (certificado != null)
                    certificado.Reset();
            }

            return ret;
        }

        /// <summary>
        /// Assinatura de arquivo digital através de certificado A3 (SmartCard ou Token)
        /// </summary>
        /// <param name="asnome_amigavel">Nome amigável do certificado (KeyName) armazenado no repositório de certificados do Windows</param>
        /// <param name="asTag">Tag do arquivo que será assinado</param>
        /// <param name="asXml">Conteúdo do arquivo</param>
        /// <param name="asDigest">Algoritmo utilizado na codificação do documento</param>
        /// <param name="asSignature">Algoritmo utilizado para codificar a assinatura do documento</param>
        /// <param name="asCanonicalization">String de formatação do documento</param>
        /// <returns>String do arquivo assinado</returns>
        public string AssinarXmlA3(string asnome_amigavel, string asTag, string asXml, string asDigest, string asSignature, string asCanonicalization)
        {
            X509Certificate2 certificado = null;
            string ret = "";

            try
            {
                // Tenta carregar o certificado desejado. O certificado deve estar instalado na máquina.
                certificado = CarregaCertificadoAmigavel(asnome_amigavel);

                if (certificado != null)
                {
                    // Carrega a chave RSA criptográfica.
                    CryptoCertificado crypto = new CryptoCertificado();
                    AsymmetricAlgorithm aa = crypto.GetPrivateKeyA3(certificado);

                    // Passa a chave carregada por parametro. A Assinatura não tem acesso direto ao SmartCard.
                    ret = AssinarXml(certificado, asTag, asXml, asDigest, asSignature, asCanonicalization, aa);
                }
                else
                {
                    ret = "-1 Não foi possível obter o certificado";
                }
            }
            catch (CryptographicException cryptoEx)
            {
                ret = TrataCriptoException(cryptoEx);
            }
            catch (Exception ex)
            {
                ret = "-1 " + ex.Message;
            }
            finally
            {
                if (certificado != null)
                    certificado.Reset();
            }

            return ret;
        }

        /// <summary>
        /// Faz a procura do certificado pelo nome amigável do mesmo pelo usuário atual.
        /// </summary>
        /// <param name="asNomeAmigavel">Nome Amigavel do certificado (KeyName) a ser procurado.</param>
        /// <returns>Objeto X509Certificate2 com o certificado, caso encontrado</returns>
        public X509Certificate2 CarregaCertificadoAmigavel(string asNomeAmigavel)
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection collection = store.Certificates;
            X509Certificate2 cert = null;

            foreach (X509Certificate2 item in collection)
            {
                bool cadeia = false;

                // Valida o nome do certificado. Só valida se estiver na cadeia de confiança.
                if (item.FriendlyName.Length == 0)
                {
                    if (item.GetNameInfo(X509NameType.SimpleName, false) == asNomeAmigavel)
                    {
                        if (cert != null)
                            cert.Reset();
                        cert = item;
                        cadeia = true;
                    }
                }
                else if (item.FriendlyName == asNomeAmigavel)
                {
                    if (cert != null)
                        cert.Reset();
                    cert = item;
                    cadeia = true;
                }

                // Só valida se a cadeia de confiança do certificado na maquina for valida.
                if (cadeia)
                {
                    if (cert.Verify())
                        break;
                }
                else
                    item.Reset();
            }

            store.Close();

            return cert;
        }

        /// <summary>
        /// Tratamento dos diversos tipos de exceção de erros de criptografia, incomuns de um certificado A1/A3.
        /// </summary>
        /// <param name="exCrypto">Exceção de criptografia.</param>
        /// <returns>Mensagem para o usuário.</returns>
        public string TrataCriptoException(CryptographicException exCrypto)
        {
            string msg = "";

            int nativeErrorCode = System.Runtime.InteropServices.Marshal.GetHRForException(exCrypto) & 0xFFFF;

            switch (nativeErrorCode)
            {
                case 25: msg = "-1 Não foi possível encontrar o certificado"; break;
                case 110: msg = "-1 Processo cancelado pelo usuário"; break;
                default: msg = "-1 Não foi possível efetuar a assinatura do arquivo"; break;
            }

            return msg;
        }
    }
}
