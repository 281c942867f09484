namespace BridaVik
{
    class DadosEFD
    {
        /// <summary>
        /// Url padrão para envio do efd.
        /// </summary>
        public const string ACTION_PADRAO_ENVIO_LOTE = "http://sped.fazenda.gov.br/RecepcaoLoteReinf/ReceberLoteEventos";

        /// <summary>
        /// Url padrão para consulta de retorno do efd.
        /// </summary>
        public const string ACTION_PADRAO_CONSULTA_LOTE = "http://sped.fazenda.gov.br/ConsultasReinf/ConsultaInformacoesConsolidadas";

        /// <summary>
        /// Schema padrão do conteúdo do efd.
        /// </summary>
        public const string SCHEMA_PADRAO_ENVIO_LOTE = "http://www.reinf.esocial.gov.br/schemas/envioLoteEventos/v1_03_00";

        public static string ActionEnvioLote { get; set; }
        public static string ActionConsultaLote { get; set; }
        public static string SchemaEnvioLote { get; set; }
        public static string SchemaConsultaLote { get; set; }
    }
}
