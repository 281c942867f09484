/*
 * Shared test setup: the static constructor adds the test and expired certificates to the current
 * user's MY store and imports the test key with certmgr, so tests that look a certificate up by
 * name can find it. Helpers find a free loopback port, start processes with redirected output,
 * load XML keeping whitespace, and check each ds:Signature under an element against the test
 * certificate. Servico starts the Python stub on such a port, waits for its first output line and
 * kills it on Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace TalbeRel.Tests
{
    /// <summary>
    /// What the tests need: the test certificates, put once into the user's "MY" store (certificate
    /// and key).
    /// </summary>
    static class Ambiente
    {
        public static readonly string Senha = "senha123";
        /// <summary>
        /// These names are passed to the lookups by name, so they must match the certificates added
        /// to the store.
        /// </summary>
        public static readonly string NomeA3 = "Teste Reinf";
        public static readonly string NomeExpirado = "Teste Expirado";
        /// <summary>
        /// Passed to the stub on its command line and to SetProxy, so both sides share the same
        /// proxy credentials.
        /// </summary>
        public static readonly string UsuarioProxy = "usuario";
        public static readonly string SenhaProxy = "segredo";
        /// <summary>
        /// Resolved from the base directory rather than the working directory, so the tests find
        /// dados wherever the runner starts them.
        /// </summary>
        public static readonly string Pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados", "teste.pfx");
        public static readonly X509Certificate2 Certificado = new X509Certificate2(Pfx, Senha);

        /// <summary>
        /// Runs once, before the first use of any Ambiente member; WaitForExit holds it until
        /// certmgr has finished importing the key.
        /// </summary>
        static Ambiente()
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(Certificado);
            store.Add(new X509Certificate2(Path.Combine(Path.GetDirectoryName(Pfx), "expirado.pfx"), Senha));
            store.Close();
            Executa("certmgr", "-importKey -c -p " + Senha + " My \"" + Pfx + "\"").WaitForExit();
        }

        public static int PortaLivre()
        {
            // Port 0 makes the OS choose a free port; the listener is stopped at once, so the port
            // is only reported free and nothing keeps it reserved.
            TcpListener livre = new TcpListener(System.Net.IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((System.Net.IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            return porta;
        }

        public static Process Executa(string programa, string argumentos)
        {
            // UseShellExecute must be false for the output to be redirected, which Servico needs
            // to read the stub's first line.
            return Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        }

        /// <summary>Checks each ds:Signature child of the element against the test certificate and returns them.</summary>
        public static XmlElement[] Assinaturas(XmlElement elemento)
        {
            // Only direct ds:Signature children are selected; with none the array is empty, which
            // Assert.Single callers then reject. Passing true to CheckSignature checks the
            // signature value alone, not the certificate chain.
            XmlNamespaceManager ns = new XmlNamespaceManager(elemento.OwnerDocument.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            XmlNodeList lista = elemento.SelectNodes("ds:Signature", ns);
            XmlElement[] assinaturas = new XmlElement[lista.Count];
            for (int i = 0; i < lista.Count; i++)
            {
                assinaturas[i] = (XmlElement)lista[i];
                SignedXml signedXml = new BridaVik.SignedXmlWithId(elemento.OwnerDocument);
                signedXml.LoadXml(assinaturas[i]);
                Assert.True(signedXml.CheckSignature(Certificado, true));
            }
            return assinaturas;
        }

        public static XmlDocument Carrega(string xml)
        {
            // Keeping whitespace leaves the signed content as it was signed, since changed
            // whitespace would alter the digests being checked.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return doc;
        }
    }

    /// <summary>The EFD-Reinf stand-in from stubs/, on a free loopback port, as a proxy too.</summary>
    public sealed class Servico : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the port is known when the
        /// stub is started.
        /// </summary>
        public readonly int Porta = Ambiente.PortaLivre();
        public readonly string Url;
        readonly Process processo;

        public Servico()
        {
            string pasta = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up parent directories from the test binaries until one holds stubs.
            while (!Directory.Exists(Path.Combine(pasta, "stubs")))
                pasta = Path.GetDirectoryName(pasta);
            // The stub gets its port and the proxy user and password as arguments.
            processo = Ambiente.Executa("python3", "\"" + Path.Combine(pasta, "stubs", "servico_reinf.py") + "\" "
                + Porta + " " + Ambiente.UsuarioProxy + " " + Ambiente.SenhaProxy);
            // Blocks until the stub writes a first line, so the constructor returns only after the
            // stub has produced output.
            processo.StandardOutput.ReadLine();
            Url = "http://127.0.0.1:" + Porta + "/reinf";
        }

        public void Dispose()
        {
            // Ends the stub when xUnit disposes the fixture.
            processo.Kill();
        }
    }
}
