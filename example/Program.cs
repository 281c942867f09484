/*
 * Example caller: signs two events with AssinarXml (SHA-256), sends them as one batch with
 * EnviaXMLEFD, reads the protocol from the receipt and queries it with ConsultaLoteRest, printing
 * each result as the library returns it.
 */
using System;
using System.Text.RegularExpressions;
using TalbeRel;

namespace Exemplo
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("uso: mono Exemplo.exe certificado.pfx senha http://127.0.0.1:8080");
                return;
            }

            string certificado = args[0], senha = args[1], url = args[2].TrimEnd('/');
            string lote = "";

            for (int i = 1; i <= 2; i++)
            {
                string evento = Exports.AssinarXml(certificado, senha, "evtTeste",
                    "<evento id=\"ID" + i + "\"><evtTeste Id=\"EVT" + i + "\"><valor>" + i + "</valor></evtTeste></evento>",
                    "http://www.w3.org/2001/04/xmlenc#sha256", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256",
                    "http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
                Console.WriteLine(evento);
                lote += evento;
            }

            string recibo = Exports.EnviaXMLEFD(certificado, senha, lote, url + "/RecepcaoLoteReinf");
            Console.WriteLine(recibo);

            string protocolo = Regex.Match(recibo, "<protocoloEnvio>([^<]+)<").Groups[1].Value;
            Console.WriteLine(Exports.ConsultaLoteRest(certificado, senha, url + "/consulta/" + protocolo, ""));
        }
    }
}
