/*
 * Extends SignedXml so that reference URIs also resolve to elements whose wsu:Id matches, which
 * the base lookup doesn't treat as an ID attribute. AssinaturaOasis relies on this to sign the
 * SOAP body by Id.
 */
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace BridaVik
{
    internal sealed class SignedXmlWithId : SignedXml
    {
        public SignedXmlWithId(XmlDocument xml)
            : base(xml)
        {
        }

        public SignedXmlWithId(XmlElement xmlElement)
            : base(xmlElement)
        {
        }

        /*
         *  Correção Element Bloco 'Timestamp'
         *  O método 'GetIdElement' tem como função localizar a tag com referência algum No caso para assiantura Da tag principal.
         *  O método anteriormente a 16/04/14 não estava encontrando referência a nenhuma tag existente,
         *  os motivos eram o seguinte:
         *  - Método anterior: Retornava apenas a Tag principal não levava em conta a profundidade dentro do bloco XML.
         *  - Método Novo: Pega o documento inteiro e procura em toda profundidade que é o nosso caso.
         */
        public override XmlElement GetIdElement(XmlDocument doc, string id)
        {
            // The base lookup is tried first; the fallback searches the whole document at any
            // depth and returns only the first match in document order.
            XmlElement elem = base.GetIdElement(doc, id);
            if (elem == null)
            {
                XmlNamespaceManager nsManager = new XmlNamespaceManager(doc.NameTable);
                nsManager.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                elem = doc.SelectSingleNode("//*[@wsu:Id=\"" + id + "\"]", nsManager) as XmlElement;
            }
            return elem;
        }
    }
}
