using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace BridaVik
{
    class EnvioXML
    {
        public const int REQUISICAO_ENVIO_LOTE = 1;
        public const int REQUISICAO_CONSULTA_LOTE = 2;

        /// <summary>
        /// Enumerar a ação com base no tipo de requisição.
        /// </summary>
        /// <param name="aiTipoRequisicao">Tipo da requisição sendo utilizada.</param>
        /// <returns>Ação correspondente ao tipo de requisição.</returns>
        private string getActionRequisicao(int aiTipoRequisicao)
        {
            string action = "";

            switch (aiTipoRequisicao)
            {
                case REQUISICAO_ENVIO_LOTE:
                    action = DadosEFD.ActionEnvioLote;
                    break;
                case REQUISICAO_CONSULTA_LOTE:
                    action = DadosEFD.ActionConsultaLote;
                    break;
            }

            return action;
        }

        /// <summary>
        /// Enumerar o schema com base no tipo de requisição.
        /// </summary>
        /// <param name="aiTipoRequisicao">Tipo da requisição sendo utilizada.</param>
        /// <returns>Schema correspondente ao tipo de requisição.</returns>
        private string getSchemaRequisicao(int aiTipoRequisicao)
        {
            string schema = "";

            switch (aiTipoRequisicao)
            {
                case REQUISICAO_ENVIO_LOTE:
                    schema = DadosEFD.SchemaEnvioLote;
                    break;
                case REQUISICAO_CONSULTA_LOTE:
                    schema = DadosEFD.SchemaConsultaLote;
                    break;
            }

            return schema;
        }

        /// <summary>
        /// Método de envio de xml de eventos de retenção (EFD).
        /// Para utilizar esse método é necessário fazer a chamada do método SetDadosEFD.
        /// </summary>
        /// <param name="as_certificado">Caminho completo do arquivo do certificado A1 (.pfx).</param>
        /// <param name="as_senha_certificado">Senha do arquivo do certificado A1 (.pfx).</param>
        /// <param name="as_conteudo">Conteúdo do XML.</param>
        /// <param name="as_url">Url de envio.</param>
        /// <returns>Resultado do envio.</returns>
        public string EnviaXML(string as_certificado, string as_senha_certificado, string as_conteudo, string as_url)
        {
            string result = "";
            Assinatura assi = new Assinatura();
            X509Certificate2 certificado = null;
            try
            {
                certificado = assi.CarregaCertificado(as_certificado, as_senha_certificado);

                result = executarRequisicao(certificado, as_conteudo, as_url, REQUISICAO_ENVIO_LOTE);
            }
            finally
            {
                if (certificado != null)
                    certificado.Reset();
            }

            return result;
        }

        /// <summary>
        /// Método de envio de xml de eventos de retenção (EFD).
        /// Para utilizar esse método é necessário fazer a chamada do método SetDadosEFD.
        /// </summary>
        /// <param name="as_nome_amigavel_certificado">Nome amigável do certificado (KeyName) armazenado no repositório de certificados do Windows.</param>
        /// <param name="as_conteudo">Conteúdo do XML.</param>
        /// <param name="as_url">Url de envio.</param>
        /// <returns>Resultado do envio.</returns>
        public string EnviaXMLA3(string as_nome_amigavel_certificado, string as_conteudo, string as_url)
        {
            Assinatura assi = new Assinatura();

            X509Certificate2 certificado = assi.CarregaCertificadoAmigavel(as_nome_amigavel_certificado);

            return executarRequisicao(certificado, as_conteudo, as_url, REQUISICAO_ENVIO_LOTE);
        }

        /// <summary>
        /// Método de envio de xml de eventos de retenção (EFD) via Rest.
        /// Para utilizar esse método é necessário fazer a chamada do método SetDadosEFD.
        /// </summary>
        /// <param name="as_certificado">Caminho completo do arquivo do certificado A1 (.pfx).</param>
        /// <param name="as_senha_certificado">Senha do arquivo do certificado A1 (.pfx).</param>
        /// <param name="as_conteudo">Conteúdo do XML.</param>
        /// <param name="as_url">Url de envio.</param>
        /// <returns>Resultado do envio.</returns>
        public string EnviaXMLRest(string as_certificado, string as_senha_certificado, string as_conteudo, string as_url)
        {
            string result = "";
            Assinatura assi = new Assinatura();
            X509Certificate2 certificado = null;
            try
            {
                certificado = assi.CarregaCertificado(as_certificado, as_senha_certificado);

                result = executarRequisicaoRest(certificado, as_conteudo, as_url, REQUISICAO_ENVIO_LOTE);
            }
            finally
            {
                if (certificado != null)
                    certificado.Reset();
            }

            return result;
        }

        /// <summary>
        /// Método de envio de xml de eventos de retenção (EFD) via Rest.
        /// Para utilizar esse método é necessário fazer a chamada do método SetDadosEFD.
        /// </summary>
        /// <param name="as_nome_amigavel_certificado">Nome amigável do certificado (KeyName) armazenado no repositório de certificados do Windows.</param>
        /// <param name="as_conteudo">Conteúdo do XML.</param>
        /// <param name="as_url">Url de envio.</param>
        /// <returns>Resultado do envio.</returns>
        public string EnviaXMLA3Rest(string as_nome_amigavel_certificado, string as_conteudo, string as_url)
        {
            Assinatura assi = new Assinatura();

            X509Certificate2 certificado = assi.CarregaCertificadoAmigavel(as_nome_amigavel_certificado);

            return executarRequisicaoRest(certificado, as_conteudo, as_url, REQUISICAO_ENVIO_LOTE);
        }

        public string ConsultarLote(string as_certificado, string as_senha_certificado, string as_url, string as_conteudo)
        {
            Assinatura assi = new Assinatura();
            X509Certificate2 cert = null;
            string retorno = "";

            try
            {
                cert = assi.CarregaCertificado(as_certificado, as_senha_certificado);

                retorno = executarRequisicao(cert, as_conteudo, as_url, REQUISICAO_CONSULTA_LOTE);
            }
            finally
            {
                if (cert != null)
                    cert.Reset();
            }

            return retorno;
        }

        public string ConsultarLoteA3(string as_nome_amigavel_certificado, string as_url, string as_conteudo)
        {
            Assinatura assi = new Assinatura();

            X509Certificate2 certificado = assi.CarregaCertificadoAmigavel(as_nome_amigavel_certificado);

            return executarRequisicao(certificado, as_conteudo, as_url, REQUISICAO_CONSULTA_LOTE);
        }

        /// <summary>
        /// Método de consulta de xml de eventos de retenção (EFD) via Rest.
        /// </summary>
        /// <param name="as_certificado">Caminho completo do arquivo do certificado A1 (.pfx) ou Base64.</param>
        /// <param name="as_senha_certificado">Senha do arquivo do certificado A1 (.pfx).</param>
        /// <param name="as_url">Url de consulta.</param>
        /// <param name="as_conteudo">Conteúdo do XML.</param>
        /// <returns>Conteúdo do XML ou mensagem de erro</returns>
        public string ConsultarLoteRest(string as_certificado, string as_senha_certificado, string as_url, string as_conteudo)
        {
            Assinatura assi = new Assinatura();
            X509Certificate2 cert = null;
            string retorno = "";

            try
            {
                cert = assi.CarregaCertificado(as_certificado, as_senha_certificado);

                retorno = executarRequisicaoRest(cert, as_conteudo, as_url, REQUISICAO_CONSULTA_LOTE);
            }
            finally
            {
                if (cert != null)
                    cert.Reset();
            }

            return retorno;
        }

        /// <summary>
        /// Método de consulta de xml de eventos de retenção (EFD) via Rest.
        /// </summary>
        /// <param name="as_nome_amigavel_certificado">Nome amigável do certificado (KeyName) armazenado no repositório de certificados do Windows.</param>
        /// <param name="as_url">Url de consulta.</param>
        /// <param name="as_conteudo">Conteúdo do XML.</param>
        /// <returns>Conteúdo do XML ou mensagem de erro.</returns>
        public string ConsultarLoteA3Rest(string as_nome_amigavel_certificado, string as_url, string as_conteudo)
        {
            Assinatura assi = new Assinatura();

            X509Certificate2 certificado = assi.CarregaCertificadoAmigavel(as_nome_amigavel_certificado);

            return executarRequisicaoRest(certificado, as_conteudo, as_url, REQUISICAO_CONSULTA_LOTE);
        }

        /// <summary>
        /// Construção do envelope SOAP exigido pela Receita Federal para envio do XML da escrituração contábil fiscal.
        /// </summary>
        /// <param name="aiTipoRequisicao">Tipo da requisição sendo efetuada.</param>
        /// <param name="asConteudo">Conteúdo do XML.</param>
        /// <returns>XML do conteúdo envelopado.</returns>
        private string enveloparXML(int aiTipoRequisicao, string asConteudo)
        {
            string result = "";
            string schemaAspasDuplas = "\"" + getSchemaRequisicao(aiTipoRequisicao) + "\"";

            //Converter o xml contido no parametro asConteudo em UTF-8

            byte[] bytes1 = System.Text.Encoding.UTF8.GetBytes(asConteudo);
            asConteudo = System.Text.Encoding.UTF8.GetString(bytes1);


            switch (aiTipoRequisicao)
            {
                case REQUISICAO_ENVIO_LOTE:
                    result = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                    result += "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:sped=\"http://sped.fazenda.gov.br/\">";
                    result += "<soapenv:Header/>";
                    result += "<soapenv:Body>";
                    result += "<sped:ReceberLoteEventos>";
                    result += "<sped:loteEventos>";
                    result += "<Reinf xmlns=" + schemaAspasDuplas + ">";
                    result += "<loteEventos>";
                    result += asConteudo;
                    result += "</loteEventos>";
                    result += "</Reinf>";
                    result += "</sped:loteEventos>";
                    result += "</sped:ReceberLoteEventos>";
                    result += "</soapenv:Body>";
                    result += "</soapenv:Envelope>";
                    break;
                case REQUISICAO_CONSULTA_LOTE:
                    result = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                    result += "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:sped=\"http://sped.fazenda.gov.br/\">";
                    result += "<soapenv:Header/>";
                    result += "<soapenv:Body>";
                    result += asConteudo;
                    result += "</soapenv:Body>";
                    result += "</soapenv:Envelope>";
                    break;
            }

            return result;
        }

        /// <summary>
        /// Executa o webservice para envio do XML para a Receita Federal.
        /// </summary>
        /// <param name="aCertificado">Certificado utilizado para comunicação com o webservice.</param>
        /// <param name="asConteudo">Conteúdo do XML.</param>
        /// <param name="asURL">Url do webservice.</param>
        /// <returns>Retorno do envio ou mensagem de erro caso ocorra.</returns>
        public string executarRequisicao(X509Certificate2 aCertificado, string asConteudo, string asURL, int aiTipoRequisicao)
        {
            string resultado = "-1";

            string xmlEnvelopado = asConteudo;

            if (!asConteudo.Contains("<soapenv:Envelope xmlns:soapenv="))
                xmlEnvelopado = enveloparXML(aiTipoRequisicao, asConteudo);

            try
            {
                byte[] mensagem = System.Text.Encoding.UTF8.GetBytes(xmlEnvelopado);

                ServicePointManager.Expect100Continue = false;

                HttpWebRequest requisicao = (HttpWebRequest)WebRequest.Create(asURL);
                requisicao.MaximumAutomaticRedirections = 4;
                requisicao.MaximumResponseHeadersLength = 4;
                requisicao.Timeout = 60000;
                requisicao.ClientCertificates.Add(aCertificado);
                requisicao.ContentLength = mensagem.Length;
                requisicao.Headers.Add("SOAPAction", getActionRequisicao(aiTipoRequisicao));
                requisicao.Method = "POST";
                requisicao.ContentType = "text/xml;charset=\"UTF-8\"";
                requisicao.Accept = "text/xml";

                if (DadosProxy.ibUtilizaProxy)
                {
                    WebProxy proxy = new WebProxy(DadosProxy.isEnderecoProxy, DadosProxy.iiPorta);
                    proxy.Credentials = new NetworkCredential(DadosProxy.isUsuario, DadosProxy.isSenha);

                    requisicao.Proxy = proxy;
                }

                Stream requisicaoStream = requisicao.GetRequestStream();
                requisicaoStream.Write(mensagem, 0, mensagem.Length);
                requisicaoStream.Close();

                HttpWebResponse retornoResposta = (HttpWebResponse)requisicao.GetResponse();

                Stream respostaStream = retornoResposta.GetResponseStream();
                StreamReader reader = new StreamReader(respostaStream);
                resultado = reader.ReadToEnd();

                retornoResposta.Close();
                reader.Close();
                respostaStream.Close();
            }
            catch (WebException wex)
            {
                resultado = "-1" + wex.Message + wex.StackTrace;
            }
            catch (Exception ex)
            {
                resultado = "-1" + ex.Message;
            }

            return resultado;
        }

        /// <summary>
        /// Executa o método Restful para envio do XML para a Receita Federal, SEM a tag SOAP.
        /// </summary>
        /// <param name="aCertificado">Certificado utilizado para comunicação com o webservice.</param>
        /// <param name="asConteudo">Conteúdo do XML.</param>
        /// <param name="asURL">Url do webservice.</param>
        /// <param name="aiTipoRequisicao">Tipo de requisição. (Utilizar constantes desta classe)</param>
        /// <returns>Retorno do envio ou mensagem de erro caso ocorra.</returns>
        public string executarRequisicaoRest(X509Certificate2 aCertificado, string asConteudo, string asURL, int aiTipoRequisicao)
        {
            string resultado = "-1";

            try
            {
                byte[] mensagem = System.Text.Encoding.UTF8.GetBytes(asConteudo);

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;

                HttpWebRequest requisicao = (HttpWebRequest)WebRequest.Create(asURL);
                requisicao.MaximumAutomaticRedirections = 4;
                requisicao.MaximumResponseHeadersLength = 4;
                requisicao.Timeout = 60000;
                requisicao.ClientCertificates.Add(aCertificado);
                if (aiTipoRequisicao == REQUISICAO_CONSULTA_LOTE)
                    requisicao.Method = "GET";
                else
                    requisicao.Method = "POST";
                requisicao.MediaType = "application/xml";
                requisicao.ContentType = "application/xml;charset=\"UTF-8\"";
                requisicao.Accept = "text/xml";

                if (DadosProxy.ibUtilizaProxy)
                {
                    WebProxy proxy = new WebProxy(DadosProxy.isEnderecoProxy, DadosProxy.iiPorta);
                    proxy.Credentials = new NetworkCredential(DadosProxy.isUsuario, DadosProxy.isSenha);

                    requisicao.Proxy = proxy;
                }

                if (aiTipoRequisicao != REQUISICAO_CONSULTA_LOTE)
                {
                    requisicao.ContentLength = mensagem.Length;
                    Stream requisicaoStream = requisicao.GetRequestStream();
                    requisicaoStream.Write(mensagem, 0, mensagem.Length);
                    requisicaoStream.Close();
                }

                HttpWebResponse retornoResposta = (HttpWebResponse)requisicao.GetResponse();

                Stream respostaStream = retornoResposta.GetResponseStream();
                StreamReader reader = new StreamReader(respostaStream);
                resultado = reader.ReadToEnd();

                retornoResposta.Close();
                reader.Close();
                respostaStream.Close();
            }
            catch (WebException wex)
            {
                resultado = "-1 " + wex.Message + wex.StackTrace;
            }
            catch (Exception ex)
            {
                resultado = "-1 " + ex.Message;
            }

            return resultado;
        }
    }
}
