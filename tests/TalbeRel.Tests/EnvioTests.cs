/*
 * Tests sending and querying batches against the stub shared through the Servico fixture: each
 * receipt must list both event ids, and a query with its protocolo must return a receipt with the
 * same protocolo. Covers SOAP and REST, PFX and lookup by name, replaced actions and schema, an
 * authenticating proxy, and a port where nothing listens. Tests that call SetDadosEFD or SetProxy
 * reset them in finally so other tests run with defaults.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace TalbeRel.Tests
{
    /// <summary>
    /// xUnit creates one Servico for the whole class and disposes it after the last test, so all
    /// tests here share one stub process.
    /// </summary>
    public class EnvioTests : IClassFixture<Servico>
    {
        const string Eventos = "<evento id=\"ID1\"><evtTeste>1</evtTeste></evento><evento id=\"ID2\"><evtTeste>2</evtTeste></evento>";
        /// <summary>
        /// REST sends get the events wrapped in Reinf with the default schema namespace; SOAP sends
        /// get the bare events.
        /// </summary>
        const string LoteRest = "<Reinf xmlns=\"" + BridaVik.DadosEFD.SCHEMA_PADRAO_ENVIO_LOTE + "\"><loteEventos>" + Eventos + "</loteEventos></Reinf>";
        readonly Servico servico;

        public EnvioTests(Servico servico)
        {
            this.servico = servico;
        }

        static string Protocolo(string recibo)
        {
            // Both events must appear, in order, as empty elements; the regex then takes the
            // protocoloEnvio text, or an empty string if it is missing.
            Assert.Contains("<evento id=\"ID1\"/><evento id=\"ID2\"/>", recibo);
            return Regex.Match(recibo, "<protocoloEnvio>([^<]+)<").Groups[1].Value;
        }

        static string Consulta(string protocolo)
        {
            // The sped prefix is not declared here.
            return "<sped:ConsultaInformacoesConsolidadas><sped:numeroProtocoloFechamento>" + protocolo
                + "</sped:numeroProtocoloFechamento></sped:ConsultaInformacoesConsolidadas>";
        }

        [Fact]
        public void EnviaXMLEFD_EConsultaLote_PorSoap()
        {
            string protocolo = Protocolo(Exports.EnviaXMLEFD(Ambiente.Pfx, Ambiente.Senha, Eventos, servico.Url));
            Assert.Equal(protocolo, Protocolo(Exports.ConsultaLote(Ambiente.Pfx, Ambiente.Senha, servico.Url, Consulta(protocolo))));

            protocolo = Protocolo(Exports.EnviaXMLEFDA3(Ambiente.NomeA3, Eventos, servico.Url));
            Assert.Equal(protocolo, Protocolo(Exports.ConsultaLoteA3(Ambiente.NomeA3, servico.Url, Consulta(protocolo))));
        }

        [Fact]
        public void EnviaXMLEFDRest_EConsultaLoteRest()
        {
            string protocolo = Protocolo(Exports.EnviaXMLEFDRest(Ambiente.Pfx, Ambiente.Senha, LoteRest, servico.Url));
            // The query must work both with an empty body and with a Consulta body.
            Assert.Equal(protocolo, Protocolo(Exports.ConsultaLoteRest(Ambiente.Pfx, Ambiente.Senha, servico.Url + "/" + protocolo, "")));
            Assert.Equal(protocolo, Protocolo(Exports.ConsultaLoteRest(Ambiente.Pfx, Ambiente.Senha, servico.Url + "/" + protocolo, Consulta(protocolo))));

            protocolo = Protocolo(Exports.EnviaXMLEFDA3Rest(Ambiente.NomeA3, LoteRest, servico.Url));
            Assert.Equal(protocolo, Protocolo(Exports.ConsultaLoteA3Rest(Ambiente.NomeA3, servico.Url + "/" + protocolo, "")));

            // A protocolo the stub never issued must give a result starting with "-1 ".
            Assert.StartsWith("-1 ", Exports.ConsultaLoteRest(Ambiente.Pfx, Ambiente.Senha, servico.Url + "/9.999", ""));
        }

        [Fact]
        public void SetDadosEFD_TrocaAcoesESchema()
        {
            Exports.SetDadosEFD("urn:teste/ReceberLoteEventos", "urn:teste/AcaoDesconhecida", "urn:teste:schema");
            try
            {
                // The replaced schema must be echoed in the receipt, and the replaced query action
                // must make ConsultaLote return "-1".
                string recibo = Exports.EnviaXMLEFD(Ambiente.Pfx, Ambiente.Senha, Eventos, servico.Url);
                Assert.Contains("<schema>urn:teste:schema</schema>", recibo);
                Assert.StartsWith("-1", Exports.ConsultaLote(Ambiente.Pfx, Ambiente.Senha, servico.Url, Consulta(Protocolo(recibo))));
            }
            finally
            {
                Exports.SetDadosEFD(null, null, null);
            }
        }

        [Fact]
        public void SetProxy_EnviaPeloProxyComUsuarioESenha()
        {
            try
            {
                // The .invalid host cannot resolve, so the send only succeeds by going through the
                // stub as proxy with matching credentials; a wrong password must return "-1" with
                // the 407 status.
                Exports.SetProxy(true, "127.0.0.1", servico.Porta, Ambiente.UsuarioProxy, Ambiente.SenhaProxy);
                Protocolo(Exports.EnviaXMLEFD(Ambiente.Pfx, Ambiente.Senha, Eventos, "http://reinf.invalid/servico"));

                Exports.SetProxy(true, "127.0.0.1", servico.Porta, Ambiente.UsuarioProxy, "errada");
                string resposta = Exports.EnviaXMLEFD(Ambiente.Pfx, Ambiente.Senha, Eventos, "http://reinf.invalid/servico");
                Assert.StartsWith("-1", resposta);
                Assert.Contains("407", resposta);
            }
            finally
            {
                Exports.SetProxy(false, null, 0, null, null);
            }
        }

        [Fact]
        public void EnviaXMLEFD_SemServico_DevolveErro()
        {
            // PortaLivre gives a port with nothing listening, so the connection fails and the
            // result must start with "-1".
            Assert.StartsWith("-1", Exports.EnviaXMLEFD(Ambiente.Pfx, Ambiente.Senha, Eventos, "http://127.0.0.1:" + Ambiente.PortaLivre() + "/reinf"));
        }
    }
}
