/*
 * Signs a batch XML document with enveloped XML-DSig signatures at two levels. First, every item
 * element that contains the ID tag gets its own signature, appended inside that item. Then the
 * principal element gets a signature over the element named by the first batch tag's Id. The two
 * string-based overloads load a certificate, either by friendly name or from a file with a
 * password, and both pass it to the overload taking an X509Certificate2, which normalizes, parses
 * and drives AssinaXMLFilho and Assina. Results are plain strings: the signed XML on success, or
 * text starting with "-1 " on failure, so callers must test that prefix instead of catching
 * exceptions.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace BridaVik
{
    internal class AssinaturaLote
    {
        /// <summary>
        /// The certificate is looked up by friendly name through Assinatura. A null certificate or
        /// any exception becomes a "-1 " message, and the finally block resets the certificate on
        /// every path, including failures.
        /// </summary>
        public string AssinarXMLLote(string asNomeAmigavel, string asTagPrincipal, string asTagLote, string asTagItems, string asTagIDItem, string asXml)
        {
            X509Certificate2 X509Cert = null;
            string lsRetorno = "";

            try
            {
                X509Cert = this.CarregaCertificadoAmigavel(asNomeAmigavel);

                if (X509Cert != null)
                {
                    lsRetorno = this.AssinarXMLLote(X509Cert, asTagPrincipal, asTagLote, asTagItems, asTagIDItem, asXml);
                }
                else
                {
                    lsRetorno = "-1 Não foi possível obter o certificado";
                }
            }
            catch (Exception e)
            {
                lsRetorno = "-1 " + e.Message;
            }
            finally
            {
                if (X509Cert != null)
                {
                    X509Cert.Reset();
                }
            }

            return lsRetorno;
        }

        /// <summary>
        /// Same flow as the friendly-name overload, except that the certificate is loaded from a
        /// file with its password.
        /// </summary>
        public string AssinarXMLLote(string asArquivoCertificado, string asSenha, string asTagPrincipal, string asTagLote, string asTagItems, string asTagIDItem, string asXml)
        {
            X509Certificate2 X509Cert = null;
            string lsRetorno = "";

            try
            {
                X509Cert = this.CarregaCertificado(asArquivoCertificado, asSenha);

                if (X509Cert != null)
                {
                    lsRetorno = this.AssinarXMLLote(X509Cert, asTagPrincipal, asTagLote, asTagItems, asTagIDItem, asXml);
                }
                else
                {
                    lsRetorno = "-1 Não foi possível obter o certificado";
                }
            }
            catch (Exception e)
            {
                lsRetorno = "-1 " + e.Message;
            }
            finally
            {
                if (X509Cert != null)
                {
                    X509Cert.Reset();
                }
            }

            return lsRetorno;
        }

        public string AssinarXMLLote(X509Certificate2 aCertificado, string asTagPrincipal, string asTagLote, string asTagItems, string asTagIDItem, string asXml)
        {
            string lsRetorno = "";
            XmlElement elemento = null;

            // CR, LF and tab are removed before parsing because PreserveWhitespace is true and
            // they would otherwise stay as whitespace nodes inside the digested content; they are
            // also removed from inside text values.
            asXml = asXml.Replace("\r", "")
                            .Replace("\n", "")
                            .Replace("\t", "");
            try
            {
                // Registers RSAPKCS1SHA256SignatureDescription under the DadosAssinatura.Signature
                // URI so SignedXml can resolve that signature method; this has to happen before
                // ComputeSignature runs in Assina.
                if (DadosAssinatura.IsSHA256)
                {
                    CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), new string[] { DadosAssinatura.Signature });
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.PreserveWhitespace = true;
                xmlDoc.LoadXml(asXml);

                // Only the first element with the principal tag is used; if there is none,
                // elemento stays null, nothing is signed and the method returns an empty string
                // rather than a "-1 " message.
                if (xmlDoc.GetElementsByTagName(asTagPrincipal).Count > 0)
                {
                    elemento = (XmlElement)xmlDoc.GetElementsByTagName(asTagPrincipal).Item(0);
                }

                if (elemento != null)
                {
                    // GetElementsByTagName matches the qualified name, so prefixed tags must be
                    // passed with their prefix; the items are searched in each batch element, so
                    // every item is signed once.
                    foreach (XmlElement aTagLote in elemento.GetElementsByTagName(asTagLote))
                    {
                        foreach (XmlElement atrItems in aTagLote.GetElementsByTagName(asTagItems))
                        {
                            // Items without the ID tag are left unsigned.
                            if (atrItems.GetElementsByTagName(asTagIDItem) != null &&
                                atrItems.GetElementsByTagName(asTagIDItem).Count > 0)
                            {
                                AssinaXMLFilho(atrItems, aCertificado, asTagIDItem);
                            }
                        }
                    }

                    /*<Signature xmlns="http://www.w3.org/2000/09/xmldsig#"> */
                    SignedXml signedXml = new SignedXml(xmlDoc);

                    // The batch Id comes from the first batch tag only; if that tag is missing,
                    // Item(0) is null and the resulting NullReferenceException is returned as a
                    // "-1 " message by the last catch.
                    XmlAttributeCollection colecaoAtributos = elemento.GetElementsByTagName(asTagLote).Item(0).Attributes;

                    Assina(signedXml, aCertificado, colecaoAtributos);

                    XmlElement assinaturaXml = signedXml.GetXml();
                    // The item signatures are computed before this one, so if the items lie inside
                    // the referenced batch element their signatures are covered by the batch
                    // digest; signing in the opposite order would change the digested content
                    // afterwards.
                    AppendXML(elemento, assinaturaXml, xmlDoc);

                    lsRetorno = xmlDoc.InnerXml;
                }
            }
            catch (System.NotSupportedException)
            {
                // These three exception types all map to one fixed message; any other exception
                // reports its Source followed by its Message.
                lsRetorno = "-1 Não foi possível encontrar o .NET 4.0, favor reinstalar o Domínio Contábil.";
            }
            catch (System.NotImplementedException)
            {
                lsRetorno = "-1 Não foi possível encontrar o .NET 4.0, favor reinstalar o Domínio Contábil.";
            }
            catch (System.InvalidOperationException)
            {
                lsRetorno = "-1 Não foi possível encontrar o .NET 4.0, favor reinstalar o Domínio Contábil.";
            }
            catch (Exception ex)
            {
                lsRetorno = "-1 " + ex.Source + ex.Message;
            }

            return lsRetorno;
        }

        /// <summary>
        /// Signs one item: the reference takes the Id of the item's first asTag element, and the
        /// resulting Signature element is appended as the item's last child.
        /// </summary>
        public void AssinaXMLFilho(XmlElement element, X509Certificate2 aCertificado, string asTag)
        {
            SignedXml signedXml = new SignedXml(element);

            XmlAttributeCollection colecaoAtributos = element.GetElementsByTagName(asTag).Item(0).Attributes;

            this.Assina(signedXml, aCertificado, colecaoAtributos);

            XmlElement assinaturaXml = signedXml.GetXml();
            this.AppendXML(element, assinaturaXml, element.OwnerDocument);
        }

        /// <summary>
        /// An exportable private key is copied into a fresh, non-persisted CSP container with a
        /// random GUID name and cleared in finally; any other key (a smart card or token) signs
        /// in place. The method returns the result of verifying with
        /// the certificate, which the callers in this file do not use.
        /// </summary>
        public bool Assina(SignedXml signedXml, X509Certificate2 X509Cert, XmlAttributeCollection colecaoAtributos)
        {
            RSACryptoServiceProvider rsaChave = null;
            Boolean aResult = false;

            try
            {
                // ToXmlString(true) needs an exportable private key.
                if (((ICspAsymmetricAlgorithm)X509Cert.PrivateKey).CspKeyContainerInfo.Exportable)
                {
                    rsaChave = new RSACryptoServiceProvider(new CspParameters(DadosAssinatura.PROV_RSA_AES)
                    { 
                        KeyContainerName = Guid.NewGuid().ToString()
                    });

                    rsaChave.FromXmlString(X509Cert.PrivateKey.ToXmlString(true));
                    rsaChave.PersistKeyInCsp = false;

                    signedXml.SigningKey = rsaChave;
                }
                else
                    signedXml.SigningKey = X509Cert.PrivateKey;


                signedXml.SignedInfo.CanonicalizationMethod = DadosAssinatura.Canonicalization;
                signedXml.SignedInfo.SignatureMethod = DadosAssinatura.Signature;

                // An empty URI refers to the whole document, and it stays that way if no attribute
                // is named exactly "Id".
                Reference reference = new Reference(String.Empty);

                // The match is case-sensitive and unprefixed, and the last match wins; for
                // example, Id="lote1" gives the URI "#lote1".
                foreach (XmlAttribute item in colecaoAtributos)
                    if (item.Name == "Id")
                        reference.Uri = "#" + item.InnerText;

                XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();

                env.Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";

                XmlDsigEnvelopedSignatureTransform env2 = new XmlDsigEnvelopedSignatureTransform();

                env2.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";

                // Transforms are applied in the order they are added.
                reference.AddTransform(env);
                reference.AddTransform(env2);

                reference.DigestMethod = DadosAssinatura.Digest;
                signedXml.AddReference(reference);

                signedXml.KeyInfo = Assinatura.GetKeyInfo(X509Cert);

                signedXml.ComputeSignature();

                // Passing true checks the signature with the certificate's public key only and
                // does not validate the certificate chain.
                aResult = signedXml.CheckSignature(X509Cert, true);
            }
            finally
            {
                if (rsaChave != null)
                    rsaChave.Clear();
            }

            return aResult;
        }

        /// <summary>
        /// A new Assinatura is created for each call; these two methods add nothing beyond
        /// delegating to it.
        /// </summary>
        public X509Certificate2 CarregaCertificado(string asDiretorio, string asSenha)
        {
            Assinatura assinaRemoto = new Assinatura();

            return assinaRemoto.CarregaCertificado(asDiretorio, asSenha);
        }

        public X509Certificate2 CarregaCertificadoAmigavel(string asNomeAmigavel)
        {
            Assinatura assinaRemoto = new Assinatura();

            return assinaRemoto.CarregaCertificadoAmigavel(asNomeAmigavel);
        }

        public void AppendXML(XmlElement element, XmlElement signedElement, XmlDocument ownerDocument)
        {
            // The element returned by GetXml can belong to another document, so ImportNode makes a
            // deep copy owned by ownerDocument; AppendChild requires the node to be owned by that
            // document.
            element.AppendChild(ownerDocument.ImportNode(signedElement, true));
        }
    }
}
