using System;
using System.IO;
using System.Xml.Xsl;
using BridaVik;
using System.Runtime.InteropServices;


namespace TalbeRel
{
    public class Exports
    {
        public static string AssinarXml(string asArquivoCertificado, string asSenha, string asTag, string asXml, string asDigest, string asSignature, string asCanonicalization)
        {
            Assinatura assi = new Assinatura();

            return assi.AssinarXml(asArquivoCertificado, asSenha, asTag, asXml, asDigest, asSignature, asCanonicalization);
        }

        public static string AssinarXmlA3(string asnome_amigavel, string asTag, string asXml, string asDigest, string asSignature, string asCanonicalization)
        {
            Assinatura assi = new Assinatura();

            return assi.AssinarXmlA3(asnome_amigavel, asTag, asXml, asDigest, asSignature, asCanonicalization);
        }

        public static int SetProxy(bool abUtilizaProxy, string asEnderecoProxy, int aiPorta, string asUsuario, string asSenha)
        {
            DadosProxy.ibUtilizaProxy = abUtilizaProxy;
            DadosProxy.isEnderecoProxy = asEnderecoProxy;
            DadosProxy.iiPorta = aiPorta;
            DadosProxy.isUsuario = asUsuario;
            DadosProxy.isSenha = asSenha;

            return 1;
        }





        
        public static string EnviaXMLEFD(string asCertificado, string asSenhaCertificado, string asConteudo, string asURL)
        {
            EnvioXML eefd = new EnvioXML();

            if (String.IsNullOrEmpty(DadosEFD.ActionEnvioLote))
                DadosEFD.ActionEnvioLote = BridaVik.DadosEFD.ACTION_PADRAO_ENVIO_LOTE;
            if (String.IsNullOrEmpty(DadosEFD.SchemaEnvioLote))
                DadosEFD.SchemaEnvioLote = BridaVik.DadosEFD.SCHEMA_PADRAO_ENVIO_LOTE;

            return eefd.EnviaXML(asCertificado, asSenhaCertificado, asConteudo, asURL);
        }

        public static string EnviaXMLEFDA3(string as_nome_amigavel_certificado, string asConteudo, string asURL)
        {
            EnvioXML eefd = new EnvioXML();

            if (String.IsNullOrEmpty(DadosEFD.ActionEnvioLote))
                DadosEFD.ActionEnvioLote = BridaVik.DadosEFD.ACTION_PADRAO_ENVIO_LOTE;
            if (String.IsNullOrEmpty(DadosEFD.SchemaEnvioLote))
                DadosEFD.SchemaEnvioLote = BridaVik.DadosEFD.SCHEMA_PADRAO_ENVIO_LOTE;

            return eefd.EnviaXMLA3(as_nome_amigavel_certificado, asConteudo, asURL);
        }

        /// <summary>
        /// Envia o XML da escrituração contábil fiscal via rest.
        /// </summary>
        /// <param name="asCertificado">Caminho completo do arquivo do certificado A1 (.pfx) ou no formato Base64.</param>
        /// <param name="asSenhaCertificado">Senha do arquivo do certificado.</param>
        /// <param name="asConteudo">Conteúdo do XML.</param>
        /// <param name="asURL">Url de envio.</param>
        /// <returns>Resultado do envio.</returns>
        public static string EnviaXMLEFDRest(string asCertificado, string asSenhaCertificado, string asConteudo, string asURL)
        {
            EnvioXML eefd = new EnvioXML();

            if (String.IsNullOrEmpty(DadosEFD.ActionEnvioLote))
                DadosEFD.ActionEnvioLote = BridaVik.DadosEFD.ACTION_PADRAO_ENVIO_LOTE;
            if (String.IsNullOrEmpty(DadosEFD.SchemaEnvioLote))
                DadosEFD.SchemaEnvioLote = BridaVik.DadosEFD.SCHEMA_PADRAO_ENVIO_LOTE;

            return eefd.EnviaXMLRest(asCertificado, asSenhaCertificado, asConteudo, asURL);
        }

        /// <summary>
        /// Envia o XML da escrituração contábil fiscal via rest.
        /// </summary>
        /// <param name="as_nome_amigavel_certificado">Nome amigável do certificado (KeyName) armazenado no repositório de certificados do Windows.</param>
        /// <param name="asConteudo">Conteúdo do XML.</param>
        /// <param name="asURL">Url de envio.</param>
        /// <returns>Resultado do envio.</returns>
        public static string EnviaXMLEFDA3Rest(string as_nome_amigavel_certificado, string asConteudo, string asURL)
        {
            EnvioXML eefd = new EnvioXML();

            if (String.IsNullOrEmpty(DadosEFD.ActionEnvioLote))
                DadosEFD.ActionEnvioLote = BridaVik.DadosEFD.ACTION_PADRAO_ENVIO_LOTE;
            if (String.IsNullOrEmpty(DadosEFD.SchemaEnvioLote))
                DadosEFD.SchemaEnvioLote = BridaVik.DadosEFD.SCHEMA_PADRAO_ENVIO_LOTE;

            return eefd.EnviaXMLA3Rest(as_nome_amigavel_certificado, asConteudo, asURL);
        }





        
        /// <summary>
        /// Este método NÃO deve ser utilizado caso não seja necessária a alteração dos valores fixos utilizados pela DLL.
        /// </summary>
        public static int SetDadosEFD(string asActionEnvioLote, string asActionConsultaLote, string asSchemaEnvioLote)
        {
            DadosEFD.ActionEnvioLote = asActionEnvioLote;
            DadosEFD.SchemaEnvioLote = asSchemaEnvioLote;
            DadosEFD.ActionConsultaLote = asActionConsultaLote;

            return 1;
        }

        public static int SetDadosAssinatura(string asDigest, string asSignature, string asCanonicalization, [Optional] bool abSha256)
        {
            DadosAssinatura.Digest = asDigest;
            DadosAssinatura.Signature = asSignature;
            DadosAssinatura.Canonicalization = asCanonicalization;
            DadosAssinatura.IsSHA256 = abSha256;

            return 1;
        }

        public static string AssinarXMLLote(string asArquivoCertificado, string asSenha, string asTagPrincipal, string asTagLote, string asTagItems, string asTagIDItem, string asXml)
        {
            if (String.IsNullOrEmpty(DadosAssinatura.Digest))
                DadosAssinatura.Digest = BridaVik.DadosAssinatura.DIGEST_PADRAO;
            if (String.IsNullOrEmpty(DadosAssinatura.Signature))
                DadosAssinatura.Signature = BridaVik.DadosAssinatura.SIGNATURE_PADRAO;
            if (String.IsNullOrEmpty(DadosAssinatura.Canonicalization))
                DadosAssinatura.Canonicalization = BridaVik.DadosAssinatura.CANONICALIZATION_PADRAO;

            AssinaturaLote al = new AssinaturaLote();

            return al.AssinarXMLLote(asArquivoCertificado, asSenha, asTagPrincipal, asTagLote, asTagItems, asTagIDItem, asXml);
        }

        public static string ConsultaLote(string asCertificado, string asSenhaCertificado, string asURL, string asConteudo)
        {
            EnvioXML eefd = new EnvioXML();
            if (String.IsNullOrEmpty(DadosEFD.ActionConsultaLote))
                DadosEFD.ActionConsultaLote = BridaVik.DadosEFD.ACTION_PADRAO_CONSULTA_LOTE;

            return eefd.ConsultarLote(asCertificado, asSenhaCertificado, asURL, asConteudo);
        }

        public static string ConsultaLoteA3(string asNomeAmigavelCertificado, string asURL, string asConteudo)
        {
            EnvioXML eefd = new EnvioXML();
            if (String.IsNullOrEmpty(DadosEFD.ActionConsultaLote))
                DadosEFD.ActionConsultaLote = BridaVik.DadosEFD.ACTION_PADRAO_CONSULTA_LOTE;

            return eefd.ConsultarLoteA3(asNomeAmigavelCertificado, asURL, asConteudo);
        }

        /// <summary>
        /// Consulta o lote da escrituração contábil fiscal via rest.
        /// </summary>
        /// <param name="asCertificado">Caminho completo do arquivo do certificado A1 (.pfx) ou no formato Base64.</param>
        /// <param name="asSenhaCertificado">Senha do arquivo do certificado.</param>
        /// <param name="asURL">Url de consulta.</param>
        /// <param name="asConteudo">Conteúdo do XML.</param>
        /// <returns>Resultado da consulta.</returns>
        public static string ConsultaLoteRest(string asCertificado, string asSenhaCertificado, string asURL, string asConteudo)
        {
            EnvioXML eefd = new EnvioXML();
            if (String.IsNullOrEmpty(DadosEFD.ActionConsultaLote))
                DadosEFD.ActionConsultaLote = BridaVik.DadosEFD.ACTION_PADRAO_CONSULTA_LOTE;

            return eefd.ConsultarLoteRest(asCertificado, asSenhaCertificado, asURL, asConteudo);
        }

        /// <summary>
        /// Consulta o lote da escrituração contábil fiscal via rest.
        /// </summary>
        /// <param name="asNomeAmigavelCertificado">Nome amigável do certificado (KeyName) armazenado no repositório de certificados do Windows.</param>
        /// <param name="asURL">Url de consulta.</param>
        /// <param name="asConteudo">Conteúdo do XML.</param>
        /// <returns>Resultado da consulta.</returns>
        public static string ConsultaLoteA3Rest(string asNomeAmigavelCertificado, string asURL, string asConteudo)
        {
            EnvioXML eefd = new EnvioXML();
            if (String.IsNullOrEmpty(DadosEFD.ActionConsultaLote))
                DadosEFD.ActionConsultaLote = BridaVik.DadosEFD.ACTION_PADRAO_CONSULTA_LOTE;

            return eefd.ConsultarLoteA3Rest(asNomeAmigavelCertificado, asURL, asConteudo);
        }

        public static string AssinarXmlSoapOasis(string asnome_amigavel, string asPrefixoEnvelope, string asTag, string asTagAnexo, string asXml)
        {
            AssinaturaOasis assi = new AssinaturaOasis();
            DadosAssinaturaOasis dados = DadosAssinaturaOasis.Builder.Create()
                .TagXml(asTag)
                .TagAnexo(asTagAnexo)
                .PrefixoEnvelope(asPrefixoEnvelope)
                .Build();

            return assi.AssinarXml(asnome_amigavel, asXml, dados);
        }
    }
}
