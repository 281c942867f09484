/*
 * Tests the signing exports by reloading each result with whitespace kept, checking every
 * ds:Signature on the expected elements against the test certificate, and comparing the
 * SignedInfo's signature method and first reference URI with what was asked for. Covers PFX and
 * base64 files, lookup by name, batch signing before and after SetDadosAssinatura, and the SOAP
 * security header, plus the "-1 " results for a wrong password, a missing tag or group, an expired
 * certificate and a missing header.
 */
using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace TalbeRel.Tests
{
    public class AssinaturaTests
    {
        const string Evento = "<evento><evtTeste Id=\"ID1\"><valor>10</valor></evtTeste></evento>";
        const string Lote = "<Reinf><loteEventos Id=\"lote1\">"
            + "<evento id=\"e1\"><evtTeste Id=\"ID1\"><valor>1</valor></evtTeste></evento>"
            + "<evento id=\"e2\"><evtTeste Id=\"ID2\"><valor>2</valor></evtTeste></evento></loteEventos></Reinf>";

        static void ConfereSignedInfo(XmlElement assinatura, string signature, string uri)
        {
            SignedInfo info = new SignedInfo();
            // Takes SignedInfo as the first child node of ds:Signature, so a whitespace node
            // before it would make the cast fail.
            info.LoadXml((XmlElement)assinatura.FirstChild);
            Assert.Equal(signature, info.SignatureMethod);
            Assert.Equal(uri, ((Reference)info.References[0]).Uri);
        }

        static void ConfereEvento(string assinado, string signature)
        {
            // The signature must be a direct child of the root evento and reference "#ID1", the Id
            // of evtTeste in Evento.
            ConfereSignedInfo(Ambiente.Assinaturas(Ambiente.Carrega(assinado).DocumentElement)[0], signature, "#ID1");
        }

        [Fact]
        public void AssinarXml_ComPfxOuBase64_AssinaAReferenciaDaTag()
        {
            // The temporary file holds the PFX as base64 text, so the same checks run on the
            // binary file and on its base64 form.
            string base64 = Path.GetTempFileName();
            File.WriteAllText(base64, Convert.ToBase64String(File.ReadAllBytes(Ambiente.Pfx)));

            foreach (string arquivo in new[] { Ambiente.Pfx, base64 })
                ConfereEvento(Exports.AssinarXml(arquivo, Ambiente.Senha, "evtTeste", Evento,
                    SignedXml.XmlDsigSHA256Url, SignedXml.XmlDsigRSASHA256Url, SignedXml.XmlDsigC14NTransformUrl), SignedXml.XmlDsigRSASHA256Url);

            // A wrong password and a tag name absent from the XML must both give a result starting
            // with "-1 ".
            Assert.StartsWith("-1 ", Exports.AssinarXml(Ambiente.Pfx, "errada", "evtTeste", Evento,
                SignedXml.XmlDsigSHA256Url, SignedXml.XmlDsigRSASHA256Url, SignedXml.XmlDsigC14NTransformUrl));
            Assert.StartsWith("-1 ", Exports.AssinarXml(Ambiente.Pfx, Ambiente.Senha, "semTag", Evento,
                SignedXml.XmlDsigSHA256Url, SignedXml.XmlDsigRSASHA256Url, SignedXml.XmlDsigC14NTransformUrl));
        }

        [Fact]
        public void AssinarXmlA3_AchaOCertificadoPeloNome()
        {
            // The name-based lookup is signed with the SHA-1 URLs, so rsa-sha1 is the expected
            // method.
            ConfereEvento(Exports.AssinarXmlA3(Ambiente.NomeA3, "evtTeste", Evento,
                SignedXml.XmlDsigSHA1Url, SignedXml.XmlDsigRSASHA1Url, SignedXml.XmlDsigC14NTransformUrl), SignedXml.XmlDsigRSASHA1Url);

            // An unknown name must give this exact message.
            Assert.Equal("-1 Não foi possível obter o certificado", Exports.AssinarXmlA3("Nome Inexistente", "evtTeste", Evento,
                SignedXml.XmlDsigSHA1Url, SignedXml.XmlDsigRSASHA1Url, SignedXml.XmlDsigC14NTransformUrl));
        }

        static void ConfereLote(string assinado, string signature)
        {
            XmlDocument doc = Ambiente.Carrega(assinado);
            // Every evento must carry exactly one signature of its own, and the root exactly one
            // more, referencing "#lote1".
            foreach (XmlElement evento in doc.GetElementsByTagName("evento"))
                Assert.Single(Ambiente.Assinaturas(evento));
            ConfereSignedInfo(Assert.Single(Ambiente.Assinaturas(doc.DocumentElement)), signature, "#lote1");
        }

        [Fact]
        public void AssinarXMLLote_AssinaCadaItemEOLote()
        {
            // After the reset to null the batch is expected to come back signed with rsa-sha1.
            Exports.SetDadosAssinatura(null, null, null);
            ConfereLote(Exports.AssinarXMLLote(Ambiente.Pfx, Ambiente.Senha, "Reinf", "loteEventos", "evento", "evtTeste", Lote),
                SignedXml.XmlDsigRSASHA1Url);

            // The SHA-256 settings must change the batch signature to rsa-sha256; finally puts the
            // null settings back so later tests get the same results as before.
            Exports.SetDadosAssinatura(SignedXml.XmlDsigSHA256Url, SignedXml.XmlDsigRSASHA256Url, SignedXml.XmlDsigC14NTransformUrl, true);
            try
            {
                ConfereLote(Exports.AssinarXMLLote(Ambiente.Pfx, Ambiente.Senha, "Reinf", "loteEventos", "evento", "evtTeste", Lote),
                    SignedXml.XmlDsigRSASHA256Url);
            }
            finally
            {
                Exports.SetDadosAssinatura(null, null, null);
            }
        }

        [Fact]
        public void AssinarXMLLote_DoisLotes_UmaAssinaturaPorItem()
        {
            // The replacement closes the first loteEventos after e1 and opens lote2 before e2, so
            // the two events sit in separate groups; each still gets one signature and the root
            // one referencing "#lote1".
            string doisLotes = Lote.Replace("</evento><evento id=\"e2\">", "</evento></loteEventos><loteEventos Id=\"lote2\"><evento id=\"e2\">");
            ConfereLote(Exports.AssinarXMLLote(Ambiente.Pfx, Ambiente.Senha, "Reinf", "loteEventos", "evento", "evtTeste", doisLotes),
                SignedXml.XmlDsigRSASHA1Url);

            // A group tag missing from the XML must give a result starting with "-1 ".
            Assert.StartsWith("-1 ", Exports.AssinarXMLLote(Ambiente.Pfx, Ambiente.Senha, "Reinf", "semLote", "evento", "evtTeste", Lote));
        }

        [Fact]
        public void AssinarXmlSoapOasis_AssinaOCorpoNoCabecalhoSecurity()
        {
            // Declaring the wsu namespace from STR_WSU lets the Body's wsu:Id be the target of the
            // "#Body-1" reference.
            string envelope = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:wsu=\""
                + BridaVik.DadosAssinaturaOasis.STR_WSU + "\"><SOAP-ENV:Header/><SOAP-ENV:Body wsu:Id=\"Body-1\"><dado>1</dado></SOAP-ENV:Body></SOAP-ENV:Envelope>";

            XmlDocument doc = Ambiente.Carrega(Exports.AssinarXmlSoapOasis(Ambiente.NomeA3, "", "", "", envelope));
            // Envelope's first child is Header, whose first child must be wsse:Security holding
            // the token first and then the signature.
            XmlElement security = (XmlElement)doc.DocumentElement.FirstChild.FirstChild;
            Assert.Equal("wsse:Security", security.Name);
            Assert.Equal("wsse:BinarySecurityToken", security.FirstChild.Name);
            // The token must be the base64 of the test certificate's raw bytes, tying the
            // signature to the certificate found by NomeA3.
            Assert.Equal(Convert.ToBase64String(Ambiente.Certificado.RawData), security.FirstChild.InnerText);
            XmlElement assinatura = Assert.Single(Ambiente.Assinaturas(security));
            Assert.Equal("ds:Signature", assinatura.Name);
            Assert.Contains("URI=\"#Body-1\"", assinatura.OuterXml);

            Assert.Equal("-1 Certificado digital expirado.", Exports.AssinarXmlSoapOasis(Ambiente.NomeExpirado, "", "", "", envelope));
            // Removing the Header element leaves the security header no parent, and the call must
            // then return "-1 ".
            Assert.StartsWith("-1 ", Exports.AssinarXmlSoapOasis(Ambiente.NomeA3, "", "", "", envelope.Replace("<SOAP-ENV:Header/>", "")));
        }
    }
}
