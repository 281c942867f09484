/*
 * Signs a SOAP envelope in the WS-Security style. It reads the wsu:Id of the signed tag and
 * inserts a wsse:Security header holding a BinarySecurityToken with the certificate. It then
 * appends a ds:Signature that references the signed tag by Id, with a KeyInfo pointing at the
 * token through a SecurityTokenReference. Signing happens twice: the first signature element is
 * renamed to the "ds" and "ec" prefixes and reloaded, and the value is recomputed and written back
 * so it is taken over the prefixed SignedInfo. Every outcome, including failures, is returned as a
 * string.
 */
using System;
using System.Xml;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

namespace BridaVik
{
    /// <summary>
    /// Assinatura de envelopes SOAP no padrão OASIS WS-Security
    /// </summary>
    internal class AssinaturaOasis : Assinatura
    {
        /// <summary>
        /// Locates the header with the TagAnexo XPath; if it is missing, _soapHeader is null and
        /// AppendChild throws. The token's Id is the prefix followed by idReference, and the token
        /// stays empty until CreateBinarySecurity fills it. The Security element is returned so the
        /// signature can be appended to it later.
        /// </summary>
        private XmlElement CreateSecurityHeader(XmlDocument docXML, string idReference, XmlNamespaceManager ns, string lsTagAnexo)
        {
            XmlElement _soapHeader = docXML.DocumentElement.SelectSingleNode(lsTagAnexo, ns) as XmlElement;

            XmlElement _security = docXML.CreateElement("wsse", "Security", DadosAssinaturaOasis.STR_WSSE);
            _security.SetAttribute("xmlns:wsse", DadosAssinaturaOasis.STR_WSSE);
            _security.SetAttribute("xmlns:wsu", DadosAssinaturaOasis.STR_WSU);
            _security.SetAttribute("mustUnderstand", DadosAssinaturaOasis.STR_SOAPENV, "1");

            XmlElement _binarySecurityToken = docXML.CreateElement("wsse", "BinarySecurityToken", DadosAssinaturaOasis.STR_WSSE);
            _binarySecurityToken.SetAttribute("EncodingType", DadosAssinaturaOasis.STR_ENCONDING_TYPE_BINARY_SECURITY);
            _binarySecurityToken.SetAttribute("ValueType", DadosAssinaturaOasis.STR_VALUE_TYPE);
            _binarySecurityToken.SetAttribute("Id", DadosAssinaturaOasis.STR_WSU,  DadosAssinaturaOasis.STR_PREFIXO_ID_BINARY_SECURYTY + idReference);

            _security.AppendChild(_binarySecurityToken);
            _soapHeader.AppendChild(_security);

            return _security;

        }

        /// <summary>
        /// Walks the signature tree recursively. The InclusiveNamespaces check runs first because
        /// it tests the unprefixed name and must set "ec" before the empty-prefix rule would give
        /// that element "ds"; every other node without a prefix gets "ds", and namespace URIs are
        /// left unchanged.
        /// </summary>
        private void SetPrefixSignature(string prefix, XmlNode node, string tagInclusiceNameSpace, string prefixInclusiveNameSpace)
        {
            /* Prefixo Inclusive"ec" nos  BLOCO "Transform" 
                Deve assinar utilizando o prefixo "ec" através do tipo "InclusiveNamespaces" para
                os xmls de {"p4:retornoLote", "p4:cadastroRetorno", "p4:movimentoRetorno","p4:xmlSaida"}. */          
            if (node.Name.Equals(tagInclusiceNameSpace))
            {
                node.Prefix = prefixInclusiveNameSpace;
            }

            /* Setando Prefixo "ds" (DSIG)
                Forçar DSIG a usar o prefixo "ds" visto que blocos definidos no XSD utilzam o 
                prefixo "ds" para referenciar as tags das assinaturas.             
                1) CASO PREFIXO NÃO EXISTA  */
            if (string.IsNullOrEmpty(node.Prefix))
            {
                node.Prefix = prefix;
            }

            foreach (XmlNode child in node.ChildNodes)
            {
                this.SetPrefixSignature(prefix, child, tagInclusiceNameSpace, prefixInclusiveNameSpace);
            }
        }

        private void ReplaceSignatureValue(XmlElement signature, string newValue)
        {
            //3) Como foi Setado o Prefixo DSIG para assinatura.
            //Retomar o local do bloco "SignatureValue", no qual, possui o 
            //valor base64 do resultado da assinatura

            if (signature == null)
                throw new ArgumentNullException("signature");

            if (signature.OwnerDocument == null)
                throw new ArgumentException("No owner document", "signature");

            // The lookup binds "ds" to the XMLDSig namespace, which still matches after the rename
            // because only prefixes changed, not namespace URIs.
            var oldNsMgr = new XmlNamespaceManager(signature.OwnerDocument.NameTable);
            oldNsMgr.AddNamespace(DadosAssinaturaOasis.STR_PREFIXO_ASSINATURA, SignedXml.XmlDsigNamespaceUrl);

            XmlNode valueNode = signature.SelectSingleNode(DadosAssinaturaOasis.STR_PREFIXO_ASSINATURA + ":SignatureValue", oldNsMgr);

            if (valueNode == null)
                throw new Exception("Signature does not contain '" + DadosAssinaturaOasis.STR_PREFIXO_ASSINATURA + ":SignatureValue'");

            // Base64 contains no markup characters, so assigning it through InnerXml yields a
            // plain text node.
            valueNode.InnerXml = newValue;
        }

        /// <summary>
        /// These bindings are used by the XPath lookups in FindValueId, CreateSecurityHeader and
        /// CreateBinarySecurity; the envelope prefix is bound only to the SOAP 1.1 envelope
        /// namespace.
        /// </summary>
        private XmlNamespaceManager CreateNameSpace(XmlDocument docXML, string asPrefixoEnvelope)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(docXML.NameTable);
            ns.AddNamespace(asPrefixoEnvelope, DadosAssinaturaOasis.STR_SOAPENV);
            ns.AddNamespace("wsse", DadosAssinaturaOasis.STR_WSSE);
            ns.AddNamespace("wsu", DadosAssinaturaOasis.STR_WSU);
            ns.AddNamespace(DadosAssinaturaOasis.STR_PREFIXO_ASSINATURA, DadosAssinaturaOasis.STR_WSU);
            ns.AddNamespace(DadosAssinaturaOasis.STR_PREFIXO_INCLUSIVE_NAMESPACE, DadosAssinaturaOasis.STR_WSU);
            return ns;
        }

        /// <summary>
        /// The attribute-name comparison ignores case but expects the "wsu" prefix; if several
        /// match, the last one wins. With no match the method returns an empty string, and a
        /// missing tag throws NullReferenceException.
        /// </summary>
        private string FindValueId(XmlDocument docXML, string asTag, XmlNamespaceManager ns)
        {
            string lsValue = "";
            XmlElement _soapBody = docXML.DocumentElement.SelectSingleNode(asTag, ns) as XmlElement;

            foreach (XmlAttribute item in _soapBody.Attributes)
            {
                if (item.Name.ToLower() == DadosAssinaturaOasis.WSU_ID)
                {
                    lsValue = item.InnerText;
                }
            }

            return lsValue;
        }

        /// <summary>
        /// Uses an exclusive canonicalization transform with an empty inclusive-prefix list; for
        /// example, Id "Body-1" gives the URI "#Body-1", which SignedXmlWithId resolves through the
        /// wsu:Id attribute.
        /// </summary>
        private Reference CreateReference(string asIdTag, string asDigest)
        {
            Reference _reference = new Reference();
            XmlDsigExcC14NTransform transformMethod = new XmlDsigExcC14NTransform();

            transformMethod.Algorithm = DadosAssinaturaOasis.STR_ALGORITMO_TRANSFORM;
            transformMethod.InclusiveNamespacesPrefixList = "";

            _reference.Uri = "#" + asIdTag;
            _reference.AddTransform(transformMethod);
            _reference.DigestMethod = asDigest;

            return _reference;
        }

        private void CreateBinarySecurity(X509Certificate2 acertificado, XmlDocument docXML, XmlNamespaceManager ns)
        {
            // Exports only the public certificate, DER-encoded, as Base64. This runs after
            // ComputeSignature, which does not affect the digest because the reference covers only
            // the signed tag.
            string lsCertificado = Convert.ToBase64String(acertificado.Export(X509ContentType.Cert));
            XmlElement _binarySecurityToken = docXML.DocumentElement.SelectSingleNode("//wsse:BinarySecurityToken", ns) as XmlElement;

            _binarySecurityToken.InnerText = lsCertificado;
        }

        private void CarregarDadosAssinatura(SignedXml aSignedXml, Reference aSignatureReference, X509Certificate2 aCertificado, string asSignature, string asIdTag, string asPrefixoEnvelope)
        {
            aSignedXml.AddReference(aSignatureReference);
            aSignedXml.SignedInfo.SignatureMethod = asSignature;

            // The cast needs a CSP-based RSA key; any other key type throws InvalidCastException,
            // which reaches the general catch in AssinarXml.
            RSACryptoServiceProvider _key = (RSACryptoServiceProvider)aCertificado.PrivateKey;

            aSignedXml.SigningKey = _key;
            aSignedXml.KeyInfo = GetKeyInfo(asIdTag);

            aSignedXml.SignedInfo.CanonicalizationMethod = DadosAssinaturaOasis.STR_ALGORITMO_TRANSFORM;
            ((XmlDsigExcC14NTransform)aSignedXml.SignedInfo.CanonicalizationMethodObject).InclusiveNamespacesPrefixList = asPrefixoEnvelope;
        }

        private void AdicionarIdAssinatura(XmlDocument aDocXML, XmlElement aXmlDigitalSignature)
        {
            /* Insere o Atributo no Bloco Signature:
              <ds:Signature Id="SIG-2" xmlns:ds="http://www.w3.org/2000/09/xmldsig#"> */
            XmlAttribute _signatureId = aDocXML.CreateAttribute("Id");
            // Every signature receives the same fixed Id; it is set after the second computation,
            // and an attribute on the Signature element lies outside SignedInfo, so the value
            // stays valid.
            _signatureId.Value = "SIG-2";
            aXmlDigitalSignature.Attributes.Append(_signatureId);
        }

        /// <summary>
        /// Builds KeyInfo with Id "KI-" followed by the id, containing a SecurityTokenReference
        /// whose Reference URI matches the token Id set in CreateSecurityHeader; for example, id
        /// "id-7" gives "#BINARYSECURIRYid-7".
        /// </summary>
        private static KeyInfo GetKeyInfo(string idReference)
        {
            KeyInfo keyInfo = new KeyInfo();
            XmlDocument doc = new XmlDocument();
            /* Inicio da criacao do Bloco "KeyInfo" Referente a Assinatura das Tags "wsse:BinarySecurityToken" e "wsu:Timestamp" */
            keyInfo.Id = DadosAssinaturaOasis.STR_PREFIXO_ID_KEYINFO + idReference;

            KeyInfoNode node = new KeyInfoNode();
            XmlElement secucrityTokenReferenceElement = doc.CreateElement("wsse", "SecurityTokenReference", DadosAssinaturaOasis.STR_WSSE);
            secucrityTokenReferenceElement.SetAttribute("Id", DadosAssinaturaOasis.STR_WSU, DadosAssinaturaOasis.STR_PREFIXO_ID_SECUTIRY_TOKEN_REFERENCE + idReference);

            /* Inicio da criacao do Bloco Referente a "X509Data" */
            XmlElement referenceElement = doc.CreateElement("wsse", "Reference", DadosAssinaturaOasis.STR_WSSE);
            referenceElement.SetAttribute("URI", "#" + DadosAssinaturaOasis.STR_PREFIXO_ID_BINARY_SECURYTY  + idReference);
            referenceElement.SetAttribute("ValueType", DadosAssinaturaOasis.STR_VALUE_TYPE);

            secucrityTokenReferenceElement.AppendChild(referenceElement);
            node.Value = secucrityTokenReferenceElement;
            keyInfo.AddClause(node);

            return keyInfo;
        }

        /* Método responsável por abrir o certificado digital, e através do mesmo, assinar uma documento baseado em um XML de entrada. */
        public string AssinarXml(string asNomeAmigavel, string asXml, DadosAssinaturaOasis aDadosAssinaturaSoap)
        {
            // The certificate is loaded by friendly name; it is reset in finally after signing,
            // including on failure.
            X509Certificate2 X509Cert = null;
            string lsRetorno = "";

            try
            {
                X509Cert = this.CarregaCertificadoAmigavel(asNomeAmigavel);

                // CompareTo below 1 means NotAfter is at or before the current time.
                if (X509Cert != null && X509Cert.NotAfter.CompareTo(DateTime.Now) < 1)
                    return "-1 Certificado digital expirado.";

                if (X509Cert != null)
                {
                    lsRetorno = this.AssinarXml(X509Cert, asXml, aDadosAssinaturaSoap);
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
                    X509Cert.Reset();
            }

            return lsRetorno;
        }

        public string AssinarXml(X509Certificate2 acertificado, string asXml, DadosAssinaturaOasis aDadosAssinaturaSoap)
        {
            string lsRetorno = "";
            string lsIdTag;

            asXml = asXml.Replace("\r", "")
                    .Replace("\n", "")
                    .Replace("\t", "");

            try
            {
                XmlDocument _docXML = new XmlDocument();
                _docXML.PreserveWhitespace = true;
                _docXML.LoadXml(asXml);

                XmlNamespaceManager _ns = this.CreateNameSpace(_docXML, aDadosAssinaturaSoap.PrefixoEnvelope);
                // The Id has to be read before the header is created, because the token, KeyInfo
                // and reference Ids are all derived from it.
                lsIdTag = this.FindValueId(_docXML, aDadosAssinaturaSoap.TagXml, _ns);

                // The subclass is needed so that "#Id" references resolve to elements carrying
                // wsu:Id.
                SignedXmlWithId _signedXml = new SignedXmlWithId(_docXML);
                XmlElement _securityHeader = this.CreateSecurityHeader(_docXML, lsIdTag, _ns, aDadosAssinaturaSoap.TagAnexo);

                Reference _signatureReference = this.CreateReference(lsIdTag, aDadosAssinaturaSoap.Digest);

                this.CarregarDadosAssinatura(_signedXml, _signatureReference, acertificado, aDadosAssinaturaSoap.Signature, lsIdTag, aDadosAssinaturaSoap.PrefixoEnvelope);

                // The first computation digests the referenced tag and signs SignedInfo in its
                // default unprefixed form.
                _signedXml.ComputeSignature();

                this.CreateBinarySecurity(acertificado, _docXML, _ns);

                // Verification uses only the certificate's public key; a failure returns a message
                // without the "-1 " prefix.
                if (!_signedXml.CheckSignature(acertificado, true))
                    return "Assinatura não realizada.";

                /* Resultado da primeira assinatura. */
                XmlElement resultFirstSign = _signedXml.GetXml();
                /* Setando Prefixo para DSIG, o prefixo será 'ds'. */
                SetPrefixSignature(DadosAssinaturaOasis.STR_PREFIXO_ASSINATURA, resultFirstSign, DadosAssinaturaOasis.STR_TAG_INCLUSIVE_NAMESPACE,
                                                                                                DadosAssinaturaOasis.STR_PREFIXO_INCLUSIVE_NAMESPACE);

                // Reloading takes SignedInfo from the renamed element, so the next computation
                // works on the "ds"-prefixed form instead of the one that was signed first.
                _signedXml.LoadXml(resultFirstSign);

                /* Limpando referências do arquivo antes da segunda. */
                _signedXml.SignedInfo.References.Clear();

                /* Executa a segunda assinatura que irá incluir a assinatura do atributo "Id"
                da tag principal na referência. */
                _signedXml.ComputeSignature();

                /* Adicionando Atributo de Id no Bloco Signature */
                AdicionarIdAssinatura(_docXML, resultFirstSign);

                // Reads the value produced by the second computation so the element written out
                // carries it instead of the first value.
                string newValue = Convert.ToBase64String(_signedXml.SignatureValue);

                /* Método que sobrescreve o valor anterior com a nova assinatura.*/
                this.ReplaceSignatureValue(resultFirstSign, newValue);

                // The signature is appended inside Security after the BinarySecurityToken, and the
                // whole document is returned as text.
                _securityHeader.AppendChild(resultFirstSign);
                lsRetorno = _docXML.InnerXml;

            }
            catch (System.NotSupportedException)
            {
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
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // Cryptographic errors are formatted by TrataCriptoException, while other
                // exceptions return "-1 " followed by Source and Message.
                lsRetorno = this.TrataCriptoException(ex);
            }
            catch (Exception ex)
            {
                lsRetorno = "-1 " + ex.Source + ex.Message;
            }

            return lsRetorno;
        }

    }
}
