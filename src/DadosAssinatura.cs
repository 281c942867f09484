using System;

namespace BridaVik
{
    public static class DadosAssinatura
    {
        /// <summary>
        /// Url padrão para codificação do documento.
        /// </summary>
        public const string DIGEST_PADRAO = "http://www.w3.org/2000/09/xmldsig#sha1";
        /// <summary>
        /// Url padrão para codificação da assinatura do documento.
        /// </summary>
        public const string SIGNATURE_PADRAO = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        /// <summary>
        /// String padrão de formatação de documento.
        /// </summary>
        public const string CANONICALIZATION_PADRAO = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
        /// <summary>
        /// Tipo do provedor CryptoAPI para RSA com AES (PROV_RSA_AES).
        /// </summary>
        public const int PROV_RSA_AES = 24;

        public static string Digest { get; set; }
        public static string Signature { get; set; }
        public static string Canonicalization { get; set; }
        public static bool IsSHA256 { get; set; }

    }
}
