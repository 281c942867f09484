/*
 * Holds the settings for WS-Security SOAP signing: the namespace and algorithm URIs, the ID
 * prefixes, and six adjustable values (the digest, signature and canonicalization URIs, the tag
 * that is signed, the tag that receives the Security header, and the envelope prefix). The nested
 * Builder starts from SHA-1 digest, RSA-SHA1 signature, exclusive canonicalization, SOAP-ENV:Body
 * as the signed tag and SOAP-ENV:Header as the header host, and lets each value be overridden.
 * AssinaturaOasis reads both these constants and the built instance.
 */
namespace BridaVik
{
    public class DadosAssinaturaOasis
    {
        public const string STR_WSSE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public const string STR_WSU = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        public const string STR_SOAPENV = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string STR_VALUE_TYPE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
        public const string STR_ENCONDING_TYPE_BINARY_SECURITY = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";
        public const string STR_ALGORITMO_TRANSFORM = "http://www.w3.org/2001/10/xml-exc-c14n#";

        /// <summary>
        /// Kept in lowercase because FindValueId lowercases attribute names before comparing, so
        /// "wsu:Id" and "WSU:ID" both match.
        /// </summary>
        public const string WSU_ID = "wsu:id";

        /// <summary>
        /// These prefixes are joined to the body's wsu:Id to build the token, KeyInfo and
        /// SecurityTokenReference Ids; for example, body Id "id-1" gives KeyInfo Id "KI-id-1".
        /// </summary>
        public const string STR_PREFIXO_ID_BINARY_SECURYTY = "BINARYSECURIRY";
        public const string STR_PREFIXO_ID_KEYINFO = "KI-";
        public const string STR_PREFIXO_ID_SECUTIRY_TOKEN_REFERENCE = "STR";
        /// <summary>
        /// SetPrefixSignature forces this prefix onto the signature nodes, and
        /// ReplaceSignatureValue uses it to find SignatureValue again.
        /// </summary>
        public const string STR_PREFIXO_ASSINATURA = "ds";

        /// <summary>
        /// The InclusiveNamespaces element inside the signature is renamed with the "ec" prefix.
        /// </summary>
        public const string STR_TAG_INCLUSIVE_NAMESPACE = "InclusiveNamespaces";
        public const string STR_PREFIXO_INCLUSIVE_NAMESPACE = "ec";

        public const string STR_CANONICALIZATION_PADRAO = "http://www.w3.org/2001/10/xml-exc-c14n#";

        /// <summary>
        /// These values are private and are reached only as the Builder defaults.
        /// </summary>
        private const string STR_SOAP_HEADER = "SOAP-ENV:Header";
        private const string STR_SOAP_BODY = "SOAP-ENV:Body";
        private const string STR_SOAP_PREFIXO = "SOAP-ENV";

        public string Digest { get; set; }
        public string Signature { get; set; }
        public string Canonicalization { get; set; }
        /// <summary>
        /// TagXml and TagAnexo are XPath expressions evaluated from the document element with
        /// PrefixoEnvelope bound to the SOAP 1.1 namespace, so the defaults match Body and Header
        /// only as direct children of the root.
        /// </summary>
        public string TagXml { get; set; }
        public string TagAnexo { get; set; }
        public string PrefixoEnvelope { get; set; }

        #region Builder
        public class Builder
        {
            /// <summary>
            /// Only Create sets Instance; a Builder built with new directly has a null Instance,
            /// and its setters would throw NullReferenceException.
            /// </summary>
            private DadosAssinaturaOasis Instance { get; set; }

            public static DadosAssinaturaOasis.Builder Create()
            {
                DadosAssinaturaOasis.Builder _builder = new DadosAssinaturaOasis.Builder();
                _builder.Instance = new DadosAssinaturaOasis();

                _builder.Instance.Digest = "http://www.w3.org/2000/09/xmldsig#sha1";
                _builder.Instance.Signature = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                _builder.Instance.Canonicalization = STR_CANONICALIZATION_PADRAO;
                _builder.Instance.TagXml = STR_SOAP_BODY;
                _builder.Instance.TagAnexo = STR_SOAP_HEADER;
                _builder.Instance.PrefixoEnvelope = STR_SOAP_PREFIXO;

                return _builder;
            }

            public DadosAssinaturaOasis.Builder Digest(string asDigest)
            {
                // A null or empty argument keeps the current value, so a setting can't be cleared
                // through the Builder; the other setters behave the same way.
                if (string.IsNullOrEmpty(asDigest))
                    return this;

                Instance.Digest = asDigest;

                return this;
            }

            public DadosAssinaturaOasis.Builder Signature(string asSignature)
            {
                if (string.IsNullOrEmpty(asSignature))
                    return this;

                Instance.Signature = asSignature;

                return this;
            }

            public DadosAssinaturaOasis.Builder Canonicalization(string asCanonicalization)
            {
                if (string.IsNullOrEmpty(asCanonicalization))
                    return this;

                Instance.Canonicalization = asCanonicalization;

                return this;
            }

            public DadosAssinaturaOasis.Builder TagXml(string asTagXml)
            {
                if (string.IsNullOrEmpty(asTagXml))
                    return this;

                Instance.TagXml = asTagXml;

                return this;
            }

            public DadosAssinaturaOasis.Builder TagAnexo(string asTagAnexo)
            {
                if (string.IsNullOrEmpty(asTagAnexo))
                    return this;

                Instance.TagAnexo = asTagAnexo;

                return this;
            }

            public DadosAssinaturaOasis.Builder PrefixoEnvelope(string asPrefixoEnvelope)
            {
                if (string.IsNullOrEmpty(asPrefixoEnvelope))
                    return this;

                Instance.PrefixoEnvelope = asPrefixoEnvelope;

                return this;
            }

            public DadosAssinaturaOasis Build()
            {
                // Returns the same instance every time, so setter calls made after Build still
                // change the object already returned.
                return Instance;
            }
        }
        #endregion
    }
}
